// Stand-in for the maker's shared framework (Prireto.Common.DataAccess.PostgreSQL): scripts, schema removal, CSV export and import.
using Microsoft.Extensions.Logging;
using Npgsql;
using Prireto.Common.DataAccess.Domain;
using Prireto.Common.DataAccess.Interfaces;

namespace Prireto.Common.DataAccess.PostgreSQL;

/// <inheritdoc cref="ISystemDataContext"/>
public class SystemDataContext(
    IDataContextRegistry? dbContextRegistry,
    string? connectionString,
    NpgsqlDataSource dataSource,
    ILoggerFactory loggerFactory,
    string context = "")
    : PostgreSQLDbContext(dbContextRegistry, connectionString, dataSource, loggerFactory, context), ISystemDataContext
{
    private readonly ILogger<SystemDataContext> _logger = loggerFactory.CreateLogger<SystemDataContext>();

    public void RunDatabaseScript(DatabaseScriptFile script, bool continueOnError) =>
        RunDatabaseScripts([script], continueOnError);

    public void RunDatabaseScripts(IList<DatabaseScriptFile> scripts, bool continueOnError = false)
    {
        using var connection = (NpgsqlConnection)GetOpenDbConnection();
        foreach (var script in scripts)
        {
            try
            {
                using var command = NewCommand(script.Content, connection);
                command.ExecuteNonQuery();
            }
            catch (Exception ex) when (OnScriptFailed(script, ex, continueOnError))
            {
            }
        }
    }

    public async Task RunDatabaseScriptsAsync(IList<DatabaseScriptFile> scripts, bool continueOnError = false)
    {
        await using var connection = await GetOpenNpgsqlConnectionAsync();
        foreach (var script in scripts)
        {
            try
            {
                await using var command = NewCommand(script.Content, connection);
                await command.ExecuteNonQueryAsync();
            }
            catch (Exception ex) when (OnScriptFailed(script, ex, continueOnError))
            {
            }
        }
    }

    public void RemoveAllStructures(string schemaName) => Execute($"DROP SCHEMA IF EXISTS {Quote(schemaName)} CASCADE");

    public void RemoveAllData(string schemaName, bool restartIdentity)
    {
        var tables = GetTables(schemaName);
        if (tables.Count > 0)
            Execute($"TRUNCATE {string.Join(", ", tables.Select(t => Qualify(schemaName, t)))}" +
                    (restartIdentity ? " RESTART IDENTITY" : ""));
    }

    public void EnsureSchemaExists(string schemaName) => Execute($"CREATE SCHEMA IF NOT EXISTS {Quote(schemaName)}");

    public void ExportAllData(string schemaName, string outputDir)
    {
        Directory.CreateDirectory(outputDir);
        using var connection = (NpgsqlConnection)GetOpenDbConnection();
        foreach (var table in GetTables(schemaName))
        {
            using var reader = connection.BeginTextExport(
                $"COPY {Qualify(schemaName, table)} TO STDOUT (FORMAT csv, HEADER)");
            using var writer = File.CreateText(Path.Combine(outputDir, table + ".csv"));
            CopyText(reader, writer);
        }
    }

    /// <summary>
    /// Loads the files in one transaction, each with its header line as the column list, then
    /// moves every serial or identity sequence of the schema past the highest value loaded.
    /// </summary>
    public void ImportAllData(string schemaName, string inputDir)
    {
        using var connection = (NpgsqlConnection)GetOpenDbConnection();
        using var transaction = connection.BeginTransaction();
        foreach (var table in GetTables(schemaName))
        {
            var path = Path.Combine(inputDir, table + ".csv");
            if (!File.Exists(path))
                continue;

            using var reader = File.OpenText(path);
            var header = reader.ReadLine();
            if (string.IsNullOrWhiteSpace(header))
                continue;

            var columns = string.Join(", ", header.Split(',').Select(c => Quote(c.Trim().Trim('"'))));
            using (var writer = connection.BeginTextImport(
                       $"COPY {Qualify(schemaName, table)} ({columns}) FROM STDIN (FORMAT csv)"))
            {
                CopyText(reader, writer);
            }
        }

        using (var command = NewCommand(
                   """
                   SELECT format('SELECT setval(%L, m) FROM (SELECT max(%I) AS m FROM %I.%I) x WHERE m IS NOT NULL',
                                 pg_get_serial_sequence(format('%I.%I', n.nspname, c.relname), a.attname),
                                 a.attname, n.nspname, c.relname)
                   FROM pg_attribute a
                   JOIN pg_class c ON c.oid = a.attrelid
                   JOIN pg_namespace n ON n.oid = c.relnamespace
                   WHERE n.nspname = @schema AND c.relkind = 'r' AND a.attnum > 0 AND NOT a.attisdropped
                     AND pg_get_serial_sequence(format('%I.%I', n.nspname, c.relname), a.attname) IS NOT NULL
                   """, connection))
        {
            command.Parameters.AddWithValue("schema", schemaName);
            var statements = new List<string>();
            using (var reader = command.ExecuteReader())
            {
                while (reader.Read())
                    statements.Add(reader.GetString(0));
            }

            foreach (var statement in statements)
            {
                using var setval = NewCommand(statement, connection);
                setval.ExecuteNonQuery();
            }
        }

        transaction.Commit();
    }

    private bool OnScriptFailed(DatabaseScriptFile script, Exception ex, bool continueOnError)
    {
        _logger.LogError(ex, "Database script [{name}] ({resource}) failed: {message}", script.Name, script.ResourceName, ex.Message);
        return continueOnError;
    }

    private void Execute(string sql)
    {
        using var connection = (NpgsqlConnection)GetOpenDbConnection();
        using var command = NewCommand(sql, connection);
        command.ExecuteNonQuery();
    }

    private List<string> GetTables(string schemaName)
    {
        using var connection = (NpgsqlConnection)GetOpenDbConnection();
        using var command = NewCommand(
            "SELECT table_name FROM information_schema.tables WHERE table_schema = @schema AND table_type = 'BASE TABLE' ORDER BY table_name",
            connection);
        command.Parameters.AddWithValue("schema", schemaName);
        using var reader = command.ExecuteReader();
        var tables = new List<string>();
        while (reader.Read())
            tables.Add(reader.GetString(0));
        return tables;
    }

    private static NpgsqlCommand NewCommand(string sql, NpgsqlConnection connection) =>
        new(sql, connection) { CommandTimeout = 0 };

    private static void CopyText(TextReader reader, TextWriter writer)
    {
        var buffer = new char[81920];
        int count;
        while ((count = reader.Read(buffer, 0, buffer.Length)) > 0)
            writer.Write(buffer, 0, count);
    }

    private static string Quote(string identifier) => "\"" + identifier.Replace("\"", "\"\"") + "\"";

    private static string Qualify(string schemaName, string table) => Quote(schemaName) + "." + Quote(table);
}
