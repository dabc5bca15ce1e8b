/*
 * Sets up the library on a PostgreSQL database and runs it end to end. It always creates the
 * schema. With a GTFS zip argument it imports the zip, loads the static store and prints counts
 * and routes. With five more arguments it saves one realtime vehicle position, then reads back
 * vehicle positions and stop monitoring for the given stop. The read and write factories share one
 * connection string provider and one registry. The empty rules dictionary is passed to the import,
 * the store refresh and stop monitoring.
 */
using System.Globalization;
using Microsoft.Extensions.Logging.Abstractions;
using Prireto.Common.DataAccess.Base;
using Prireto.Integration.GTFS.DataAccess.Domain;
using Prireto.Integration.GTFS.DataAccess.PostgreSQL.Services;
using Prireto.Integration.GTFS.Domain;
using Prireto.Integration.GTFS.Domain.API;
using Prireto.Integration.GTFS.Interfaces;

// Usage: example [gtfs.zip [vehicleLabel tripId stopId latitude longitude]]
// Creates the library's real classes on GTFS_CONNECTION_STRING, as a caller does.
var connectionString = Environment.GetEnvironmentVariable("GTFS_CONNECTION_STRING")
    ?? "Host=localhost;Port=5432;Database=gtfs_test;Username=postgres;Password=postgres";
// The null logger factory discards all log output, so only the console lines below report
// progress.
var loggerFactory = NullLoggerFactory.Instance;
var connectionStringProvider = new ConnectionStringProvider(connectionString);
// The registry is passed to both the read and the write factory, so both share it.
var registry = new DataContextRegistry();
var readFactory = new GTFSDataReadContextFactory(connectionStringProvider, registry, loggerFactory);
var settings = new GTFSOperatorSettingsProvider(new GTFSOperatorSettings { ServiceName = "Example" });
// Stays empty; the same instance goes to the importer, the store refresh and the stop monitoring
// call.
var rules = new Dictionary<string, string>();

var management = new GtfsDataManagementServices(readFactory, loggerFactory);
// Runs before any import or read, so the tables exist when the later steps use them.
management.CreateAllStructures();
Console.WriteLine($"Schema {management.SchemaName} created on {readFactory.GetReadableConnectionString()}");
// With no arguments the program stops once the schema exists.
if (args.Length == 0)
    return;

// Import the GTFS zip and print what the static store holds.
var store = new GtfsStaticStore(readFactory, settings, loggerFactory);
var writeFactory = new GtfsDataWriteContextFactory(connectionStringProvider, registry, store, loggerFactory);
// The await using disposes the zip stream when the import block ends.
await using (var zip = File.OpenRead(args[0]))
{
    // A failed import is reported through IsSuccess and Message; the program still goes on to the
    // scripts and the refresh.
    var imported = await new GtfsStaticImporter(writeFactory, store, settings, loggerFactory).ImportAsync(zip, rules);
    Console.WriteLine(imported.IsSuccess ? $"Imported {args[0]}" : $"Import failed: {imported.Message}");
}
// Runs whether or not the import succeeded.
await new GtfsStaticDataWriteServices(writeFactory, settings, loggerFactory).RunInitialScriptsAsync();
// RefreshAsync runs only when TryStartRefresh returns true; in both cases the next line waits for
// the store to be ready before it is read.
if (store.TryStartRefresh())
    await store.RefreshAsync(rules);
await store.WaitUntilReadyAsync();
// Departures are counted by adding up the array lengths per stop key: two stops holding 3 and 5
// departures print 8.
Console.WriteLine($"Static store: {store.AgenciesById.Count} agencies, {store.RoutesById.Count} routes, {store.StopsById.Count} stops, " +
    $"{store.TripsById.Count} trips, {store.ScheduledDeparturesByStopPk.Values.Sum(x => x.Length)} scheduled departures");

// The three caches start empty and are passed in with default services settings.
var reads = new GtfsDataReadServices(readFactory, settings, new GTFSServicesSettingsProvider(new GTFSServicesSettings()),
    new GtfsDataCache<long, List<StopTimeCacheItem>>(), new GtfsDataCache<long, IList<ShapeJourneyStopShape>>(),
    new GtfsDataCache<long, IList<ShapeJourneyStopStop>>(), loggerFactory);
foreach (var route in await reads.LoadRoutesAsync())
    Console.WriteLine($"Route {route.RouteId} ({route.RouteShortName}): {route.RouteLongName}");
// The realtime part needs all six arguments: zip, vehicle label, trip id, stop id, latitude and
// longitude.
if (args.Length < 6)
    return;

// Save one realtime snapshot: the vehicle of the arguments on its trip, heading for the stop.
var (vehicleLabel, tripId, stopId) = (args[1], args[2], args[3]);
// This one unix-seconds value is used for both feed headers and the vehicle timestamp.
var now = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
// The trip id must be in the loaded store; its RouteId fills TripRouteId and later selects the
// agency.
var trip = store.TripsById[tripId];
// Holds one active vehicle (VehicleId 1) in transit to the stop, with today's UTC start date. The
// trip update feed has only a header, and no alert feed is set. Coordinates are parsed with the
// invariant culture, so "52.37" reads the same in every locale; text that is not a number makes
// double.Parse throw.
var snapshot = new GtfsRealTimeDataContainer
{
    VehiclePositionFeed = new VehiclePositionFeed
    {
        Header = new MTFeedHeader { Timestamp = now },
        Items = [new MTVehiclePosition { VehicleId = 1, Label = vehicleLabel, TripId = tripId, TripRouteId = trip.RouteId, StopId = stopId,
            Latitude = double.Parse(args[4], CultureInfo.InvariantCulture), Longitude = double.Parse(args[5], CultureInfo.InvariantCulture), Timestamp = now, Active = true,
            CurrentStatus = MTVehicleStopStatus.IN_TRANSIT_TO, TripStartDate = DateOnly.FromDateTime(DateTime.UtcNow) }]
    },
    TripUpdateFeed = new TripUpdateFeed { Header = new MTFeedHeader { Timestamp = now } }
};
var saved = await new GTFSRealTimeDataWriteServices(writeFactory, settings, loggerFactory).SaveRealTimeDataAsync(snapshot);
Console.WriteLine(saved.IsSuccess ? "Realtime snapshot saved" : $"Realtime save failed: {saved.Message}");
// Called with null for each of its three arguments.
foreach (var position in await reads.LoadVehiclePositionsAsync(null, null, null))
    Console.WriteLine($"Vehicle {position.VehicleLabel} on trip {position.TripId} at {position.Location.Latitude}, {position.Location.Longitude}");

// Stop monitoring of the stop.
var agencyId = store.RoutesById[trip.RouteId].AgencyId;
// The agency comes from the route of the trip looked up above.
var stopMonitoring = await reads.LoadStopMonitoringAsync(rules, agencyId, stopId, null);
// When stopMonitoring or its visit list is null, the ?? [] turns the loop into zero passes;
// arrival times print as HH:mm.
foreach (var visit in stopMonitoring?.Gtfs.ServiceDelivery.StopMonitoringDelivery.MonitoredStopVisit ?? [])
    Console.WriteLine($"Stop {visit.MonitoringRef}: {visit.MonitoredVehicleJourney.VehicleRef} to {visit.MonitoredVehicleJourney.DestinationName}, " +
        $"aimed {visit.MonitoredVehicleJourney.MonitoredCall.AimedArrivalTime:HH:mm}, expected {visit.MonitoredVehicleJourney.MonitoredCall.ExpectedArrivalTime:HH:mm}");
