// Stand-in for the maker's shared framework (Prireto.Common.DataAccess.PostgreSQL): binary COPY of DTO streams.
using System.ComponentModel.DataAnnotations.Schema;
using System.Linq.Expressions;
using System.Reflection;
using Npgsql;
using NpgsqlTypes;
using Prireto.Common.Core.Extensions;

namespace Prireto.Common.DataAccess.PostgreSQL;

/// <summary>
/// Streams T rows into schema.table through one binary COPY on the given connection, which stays
/// open. Columns are T's public read/write scalar properties in snake_case, less [NotMapped] ones
/// and the excluded camelCase names; class-typed properties other than string and byte[]
/// (navigations, collections) are left out.
/// </summary>
public class BulkInsertBuilder<T>(NpgsqlConnection connection)
{
    private static readonly Dictionary<Type, NpgsqlDbType> DbTypes = new()
    {
        [typeof(string)] = NpgsqlDbType.Text,
        [typeof(long)] = NpgsqlDbType.Bigint,
        [typeof(int)] = NpgsqlDbType.Integer,
        [typeof(double)] = NpgsqlDbType.Double,
        [typeof(float)] = NpgsqlDbType.Real,
        [typeof(bool)] = NpgsqlDbType.Boolean,
        [typeof(DateOnly)] = NpgsqlDbType.Date,
        [typeof(TimeOnly)] = NpgsqlDbType.Time,
        [typeof(DateTime)] = NpgsqlDbType.Timestamp,
        [typeof(decimal)] = NpgsqlDbType.Numeric,
        [typeof(byte[])] = NpgsqlDbType.Bytea
    };

    private string _schema = "public";
    private string _table = typeof(T).Name.ToSnakeCase();
    private bool _directCopy;
    private bool _truncate;
    private string[] _excluded = [];
    private string? _beforeSql;
    private string? _afterSql;

    public BulkInsertBuilder<T> Schema(string schema)
    {
        _schema = schema;
        return this;
    }

    public BulkInsertBuilder<T> Table(string table)
    {
        _table = table;
        return this;
    }

    /// <summary>
    /// COPY straight into the table instead of into a temporary table followed by INSERT ... SELECT.
    /// </summary>
    public BulkInsertBuilder<T> DirectCopy()
    {
        _directCopy = true;
        return this;
    }

    public BulkInsertBuilder<T> RunTruncate()
    {
        _truncate = true;
        return this;
    }

    /// <summary>
    /// Property names in camelCase ("agencyPk"), compared ignoring case.
    /// </summary>
    public BulkInsertBuilder<T> ExcludeColumns(string[] columns)
    {
        _excluded = columns;
        return this;
    }

    public BulkInsertBuilder<T> BeforeExecuteSql(string sql)
    {
        _beforeSql = sql;
        return this;
    }

    public BulkInsertBuilder<T> AfterExecuteSql(string sql)
    {
        _afterSql = sql;
        return this;
    }

    /// <summary>
    /// Runs the before SQL, the truncate, the COPY of every item and the after SQL, in that order.
    /// </summary>
    public async Task ExecuteAsync(IAsyncEnumerable<T> items)
    {
        var columns = GetColumns();
        var target = Quote(_schema) + "." + Quote(_table);
        var columnList = string.Join(", ", columns.Select(c => Quote(c.Name)));

        await ExecuteSqlAsync(_beforeSql);
        if (_truncate)
            await ExecuteSqlAsync($"TRUNCATE {target}");

        var copyTarget = target;
        if (!_directCopy)
        {
            copyTarget = "pg_temp." + Quote("bulk_" + _table);
            // Only the copied columns, without defaults or constraints, so no sequence is consumed twice.
            await ExecuteSqlAsync($"DROP TABLE IF EXISTS {copyTarget}; CREATE TEMP TABLE {copyTarget} AS SELECT {columnList} FROM {target} WITH NO DATA");
        }

        await using (var importer = await connection.BeginBinaryImportAsync(
                         $"COPY {copyTarget} ({columnList}) FROM STDIN (FORMAT BINARY)"))
        {
            await foreach (var item in items)
            {
                await importer.StartRowAsync();
                foreach (var column in columns)
                {
                    if (column.Get(item!) is { } value)
                        await importer.WriteAsync(value, column.DbType);
                    else
                        await importer.WriteNullAsync();
                }
            }

            await importer.CompleteAsync();
        }

        if (!_directCopy)
            await ExecuteSqlAsync($"INSERT INTO {target} ({columnList}) SELECT {columnList} FROM {copyTarget}; DROP TABLE {copyTarget}");

        await ExecuteSqlAsync(_afterSql);
    }

    private List<(string Name, NpgsqlDbType DbType, Func<T, object?> Get)> GetColumns()
    {
        var columns = new List<(string, NpgsqlDbType, Func<T, object?>)>();
        foreach (var property in typeof(T).GetProperties(BindingFlags.Public | BindingFlags.Instance))
        {
            var type = Nullable.GetUnderlyingType(property.PropertyType) ?? property.PropertyType;
            if (!property.CanRead || !property.CanWrite || property.GetIndexParameters().Length > 0
                || property.IsDefined(typeof(NotMappedAttribute))
                || _excluded.Any(e => string.Equals(e, property.Name, StringComparison.OrdinalIgnoreCase))
                || (!type.IsValueType && !DbTypes.ContainsKey(type)))
                continue;

            if (!DbTypes.TryGetValue(type, out var dbType))
                throw new NotSupportedException($"{typeof(T).Name}.{property.Name}: no COPY type for {type.Name}.");

            var item = Expression.Parameter(typeof(T));
            var getter = Expression.Lambda<Func<T, object?>>(
                Expression.Convert(Expression.Property(item, property), typeof(object)), item).Compile();
            columns.Add((property.Name.ToSnakeCase(), dbType, getter));
        }

        return columns;
    }

    private async Task ExecuteSqlAsync(string? sql)
    {
        if (string.IsNullOrWhiteSpace(sql))
            return;

        await using var command = new NpgsqlCommand(sql, connection) { CommandTimeout = 0 };
        await command.ExecuteNonQueryAsync();
    }

    private static string Quote(string identifier) => "\"" + identifier.Replace("\"", "\"\"") + "\"";
}
