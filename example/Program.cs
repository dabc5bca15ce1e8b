using Microsoft.Extensions.Logging.Abstractions;
using Prireto.Common.DataAccess.Base;
using Prireto.Integration.GTFS.DataAccess.PostgreSQL.Services;

// Creates the library's real classes on GTFS_CONNECTION_STRING, as a caller does.
var connectionString = Environment.GetEnvironmentVariable("GTFS_CONNECTION_STRING")
    ?? "Host=localhost;Port=5432;Database=gtfs_test;Username=postgres;Password=postgres";
var loggerFactory = NullLoggerFactory.Instance;
var readFactory = new GTFSDataReadContextFactory(new ConnectionStringProvider(connectionString), new DataContextRegistry(), loggerFactory);

var management = new GtfsDataManagementServices(readFactory, loggerFactory);
management.CreateAllStructures();
Console.WriteLine($"Schema {management.SchemaName} created on {readFactory.GetReadableConnectionString()}");
