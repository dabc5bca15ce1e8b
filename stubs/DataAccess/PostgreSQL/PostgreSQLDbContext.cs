// Stand-in for the maker's shared framework (Prireto.Common.DataAccess.PostgreSQL): EF Core context base on an Npgsql data source.
using System.Data.Common;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using Npgsql;
using Prireto.Common.DataAccess.Interfaces;

namespace Prireto.Common.DataAccess.PostgreSQL;

/// <summary>
/// EF Core context on the given data source with snake_case names and DateTime stored as
/// "timestamp without time zone". Connections handed out are new and owned by the caller.
/// </summary>
public abstract class PostgreSQLDbContext : DbContext
{
    private readonly NpgsqlDataSource _dataSource;
    private readonly ILoggerFactory _loggerFactory;

    /// <summary>
    /// The registry, connection string and context label are accepted for the callers' sake; the
    /// data source alone supplies the connections.
    /// </summary>
    protected PostgreSQLDbContext(
        IDataContextRegistry? dbContextRegistry,
        string? connectionString,
        NpgsqlDataSource dataSource,
        ILoggerFactory loggerFactory,
        string context = "")
    {
        _dataSource = dataSource;
        _loggerFactory = loggerFactory;
    }

    public string SchemaName { get; private set; } = "public";

    public void SetSchemaName(string schemaName) => SchemaName = schemaName;

    protected override void OnConfiguring(DbContextOptionsBuilder optionsBuilder) =>
        optionsBuilder
            .UseNpgsql(_dataSource)
            .UseSnakeCaseNamingConvention()
            .UseLoggerFactory(_loggerFactory);

    protected override void ConfigureConventions(ModelConfigurationBuilder configurationBuilder)
    {
        configurationBuilder.Properties<DateTime>().HaveColumnType("timestamp without time zone");
        configurationBuilder.Properties<DateTime?>().HaveColumnType("timestamp without time zone");
    }

    protected DbConnection GetOpenDbConnection() => _dataSource.OpenConnection();

    protected async Task<DbConnection> GetOpenDbConnectionAsync() => await _dataSource.OpenConnectionAsync();

    protected async Task<NpgsqlConnection> GetOpenNpgsqlConnectionAsync() => await _dataSource.OpenConnectionAsync();

    /// <summary>
    /// Unix seconds as the UTC time with Kind Unspecified, as written to timestamp columns.
    /// </summary>
    protected DateTime LongToDateTime(long unixSeconds) =>
        DateTime.SpecifyKind(DateTimeOffset.FromUnixTimeSeconds(unixSeconds).UtcDateTime, DateTimeKind.Unspecified);
}
