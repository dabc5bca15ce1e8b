/*
 * Wires the library's read factory, static store, write factory and management services over one
 * PostgreSQL database for the tests. It also offers helpers that reset the gtfs schema, load the
 * test feed and read single values with plain SQL. The static store is built on the read factory,
 * and the write factory on the store, so they are created in that order.
 */
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;
using Npgsql;
using Prireto.Common.DataAccess.Base;
using Prireto.Integration.GTFS.DataAccess.PostgreSQL.Services;
using Prireto.Integration.GTFS.Domain;
using Prireto.Integration.GTFS.Interfaces;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Prireto.Integration.GTFS.DataAccess.PostgreSQL.Tests;

/// <summary>
/// The library's real classes on GTFS_CONNECTION_STRING, wired as a caller wires them. All tests
/// share the one gtfs schema, so they run one at a time.
/// </summary>
public class GtfsDatabase
{
    /// <summary>
    /// Falls back to a local test database when the variable is unset.
    /// </summary>
    public static readonly string ConnectionString = Environment.GetEnvironmentVariable("GTFS_CONNECTION_STRING")
        ?? "Host=localhost;Port=5432;Database=gtfs_test;Username=postgres;Password=postgres";

    /// <summary>
    /// Passed unchanged to both the import and the store refresh.
    /// </summary>
    public static readonly Dictionary<string, string> Rules = new() { ["Centraal Station"] = "CS" };

    public ILoggerFactory LoggerFactory { get; } = NullLoggerFactory.Instance;
    public GTFSOperatorSettings OperatorSettings { get; } = new() { ServiceName = "Test", DetectDetour = true };
    public GTFSServicesSettings ServicesSettings { get; } = new() { RealtimeFeedLimit = 1 };
    public GTFSDataReadContextFactory ReadFactory { get; }
    public GtfsStaticStore Store { get; }
    public GtfsDataWriteContextFactory WriteFactory { get; }
    public GtfsDataManagementServices Management { get; }

    public GtfsDatabase()
    {
        var provider = new ConnectionStringProvider(ConnectionString);
        var registry = new DataContextRegistry();
        ReadFactory = new GTFSDataReadContextFactory(provider, registry, LoggerFactory);
        Store = new GtfsStaticStore(ReadFactory, new GTFSOperatorSettingsProvider(OperatorSettings), LoggerFactory);
        WriteFactory = new GtfsDataWriteContextFactory(provider, registry, Store, LoggerFactory);
        Management = new GtfsDataManagementServices(ReadFactory, LoggerFactory);
    }

    public IGTFSOperatorSettingsProvider OperatorSettingsProvider => new GTFSOperatorSettingsProvider(OperatorSettings);

    /// <summary>Drops and recreates the gtfs schema.</summary>
    public void ResetSchema()
    {
        Management.RemoveAllStructures();
        Management.CreateAllStructures();
    }

    /// <summary>A fresh schema holding the test feed, with the static store refreshed from it.</summary>
    public async Task ImportTestFeedAsync(bool useNdov = false)
    {
        ResetSchema();
        var importer = new GtfsStaticImporter(WriteFactory, Store, OperatorSettingsProvider, LoggerFactory);
        var response = await importer.ImportAsync(TestFeed.Build(), Rules, "test", useNdov);
        Assert.True(response.IsSuccess, response.Message);
        // RefreshAsync runs only after TryStartRefresh succeeds; the assertion fails the test if a
        // refresh could not be started.
        Assert.True(Store.TryStartRefresh());
        await Store.RefreshAsync(Rules, useNdov);
    }

    public static object? Scalar(string sql)
    {
        // Opens its own connection instead of going through the factories, and gives null when the
        // query yields no row.
        using var connection = new NpgsqlConnection(ConnectionString);
        connection.Open();
        using var command = new NpgsqlCommand(sql, connection);
        return command.ExecuteScalar();
    }

    /// <summary>
    /// count(*) comes back as a bigint. The table name is placed after "gtfs." as given, without
    /// quoting.
    /// </summary>
    public static long Count(string table) => Convert.ToInt64(Scalar($"SELECT count(*) FROM gtfs.{table}"));
}
