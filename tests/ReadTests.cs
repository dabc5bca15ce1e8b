/*
 * Checks the read services for routes, stops, connections, alerts, trips and shapes against one
 * shared database. ReadFixture runs once for the class. It imports the test feed and inserts
 * routes "3" and "20" by direct SQL. It then runs the initial scripts and saves one realtime
 * snapshot and the alerts. Finally it builds a services instance whose direction descriptions are
 * "Heen" and "Terug". Tests read through that instance and its caches. Tests that insert rows
 * remove them in finally blocks, so other tests sharing the fixture see the original data.
 */
using System.Data;
using Npgsql;
using Prireto.Common.Core.Model.Pagination;
using Prireto.Integration.GTFS.DataAccess.Domain;
using Prireto.Integration.GTFS.DataAccess.PostgreSQL.Extensions;
using Prireto.Integration.GTFS.DataAccess.PostgreSQL.Mappers;
using Prireto.Integration.GTFS.DataAccess.PostgreSQL.Services;
using Prireto.Integration.GTFS.Domain;
using Prireto.Integration.GTFS.Domain.API;
using Prireto.Integration.GTFS.Interfaces;
using Xunit;

namespace Prireto.Integration.GTFS.DataAccess.PostgreSQL.Tests;

/// <summary>The test feed, snapshot and alerts, plus routes "3" and "20" of agency A1, read through GtfsDataReadServices.</summary>
public class ReadFixture : IAsyncLifetime
{
    /// <summary>
    /// The database used by every test of the class through IClassFixture.
    /// </summary>
    public GtfsDatabase Db { get; } = new();
    /// <summary>
    /// Set in InitializeAsync and unset before it runs.
    /// </summary>
    public GtfsDataReadServices Services { get; private set; }

    public async Task InitializeAsync()
    {
        await Db.ImportTestFeedAsync();
        // Both routes take agency A1's agency_pk by a cross join with a VALUES list. They appear
        // in the A1 route lists, while LoadRouteShapesAsync still lists only R1 and R2.
        GtfsDatabase.Scalar("INSERT INTO gtfs.route (id, agency_id, agency_pk, short_name, long_name, type, create_date) SELECT r.id, r.agency_id, a.agency_pk, r.short_name, r.long_name, 'Bus', now() FROM gtfs.agency a, "
            + "(VALUES ('20', 'A1', '20', 'Twintig'), ('3', 'A1', '3', 'Drie')) r(id, agency_id, short_name, long_name) WHERE a.id = 'A1'");
        await new GtfsStaticDataWriteServices(Db.WriteFactory, Db.OperatorSettingsProvider, Db.LoggerFactory).RunInitialScriptsAsync(false);
        var writer = new GTFSRealTimeDataWriteServices(Db.WriteFactory, Db.OperatorSettingsProvider, Db.LoggerFactory);
        // The alerts are saved after the snapshot, and both saves must succeed or the fixture
        // fails.
        Assert.True((await writer.SaveRealTimeDataAsync(TestSnapshot.Build(TestSnapshot.UnixNow))).IsSuccess);
        Assert.True((await writer.SaveAlertDataAsync(TestSnapshot.Alerts(TestSnapshot.UnixNow))).IsSuccess);
        // These descriptions are returned as Direction by the trip stop reads. OneDirection trips
        // read "Heen" and OppositeDirection trips read "Terug".
        var settings = new GTFSOperatorSettings { ServiceName = "Test", OneDirectionDescription = "Heen", OppositeDirectionDescription = "Terug" };
        Services = new GtfsDataReadServices(Db.ReadFactory, new GTFSOperatorSettingsProvider(settings),
            new GTFSServicesSettingsProvider(Db.ServicesSettings), new GtfsDataCache<long, List<StopTimeCacheItem>>(),
            new GtfsDataCache<long, IList<ShapeJourneyStopShape>>(), new GtfsDataCache<long, IList<ShapeJourneyStopStop>>(), Db.LoggerFactory);
    }

    /// <summary>
    /// Nothing is disposed, and the database is left as it is.
    /// </summary>
    public Task DisposeAsync() => Task.CompletedTask;

    /// <summary>
    /// Looks up a trip's database key by its id. The id is placed directly into the SQL text.
    /// </summary>
    public static long TripPk(string tripId) => Convert.ToInt64(GtfsDatabase.Scalar($"SELECT trip_pk FROM gtfs.trip WHERE id = '{tripId}'"));
}

/// <summary>Reads: connection routes, routes, stops, service alerts, trip info, shapes and trip stops.</summary>
public class ReadTests(ReadFixture fixture) : IClassFixture<ReadFixture>
{
    readonly GtfsDataReadServices _services = fixture.Services;
    static readonly Dictionary<string, string> Rules = GtfsDatabase.Rules;
    /// <summary>
    /// An offset from the feed's now, as a TimeSpan. Values past 24 h stay past 24 h.
    /// </summary>
    static TimeSpan At(int seconds) => TimeSpan.FromSeconds(TestFeed.Now + seconds);
    /// <summary>
    /// The same offset as a time of day, which wraps past midnight. For example, a late-evening now
    /// + 2100 s becomes an early-morning time.
    /// </summary>
    static TimeOnly TimeOfDay(int seconds) => TimeOnly.MinValue.Add(At(seconds));

    [Fact]
    public async Task ConnectionRoutes_OtherRoutesAtStop_InDepartureOrder()
    {
        // At S1 after R1 arrives: T3 of R2 (+30 s realtime delay), then T10 of R10, in the order of their
        // times of day: T10 comes first while it leaves after midnight and T3 before.
        var sync = _services.LoadConnectionRoutes("R1", "S1", At(0));
        // The sync and async versions must agree on both content and order.
        var async = await _services.LoadConnectionRoutesAsync("R1", "S1", At(0));
        // T3 leaves at now + 630 s and T10 at now + 2100 s. If only T10 crosses midnight, its time
        // of day is the smaller one, so the expected order is worked out from TimeOfDay.
        string[] order = TimeOfDay(630) < TimeOfDay(2100) ? ["T3", "T10"] : ["T10", "T3"];
        Assert.Equal(order, sync.Select(x => x.TripId));
        Assert.Equal(order, async.Select(x => x.TripId));
        var t3 = sync.Single(x => x.TripId == "T3");
        // The 30 s departure delay comes from realtime, while the route and agency values come
        // from static rows.
        Assert.Equal(("R2", "2", "Agency One", 3, 30), (t3.RouteId, t3.RouteShortName, t3.AgencyName, t3.RouteType, t3.DepartureDelay));
        Assert.Equal(TimeOfDay(630), t3.ExpectedDepartureTime);
        Assert.Equal(0, sync.Single(x => x.TripId == "T10").RouteType);
    }

    [Fact]
    public async Task ConnectionRoutes_TransferRules()
    {
        // S1: MinimumTime 120 s; T3 leaves at +630 s, so it is reachable from +510 s but not from +511 s.
        Assert.Contains("T3", (await _services.LoadConnectionRoutesAsync("R1", "S1", At(510))).Select(x => x.TripId));
        // One second later, 511 + 120 = 631 s, misses T3.
        Assert.DoesNotContain("T3", (await _services.LoadConnectionRoutesAsync("R1", "S1", At(511))).Select(x => x.TripId));
        // S2: NotPossible drops T1 of R1, which S3 (no rule) offers; the cancelled T2 is left out.
        Assert.Empty(await _services.LoadConnectionRoutesAsync("R2", "S2", At(0)));
        Assert.Equal(["T1"], (await _services.LoadConnectionRoutesAsync("R2", "S3", At(0))).Select(x => x.TripId));
    }

    [Fact]
    public void RowMappers_WrapTimesPastMidnight_KeepNullLabelsAndZeroSpeeds()
    {
        // Runs one SELECT of literal columns and hands its first row to a mapper, so a mapper is
        // tested without any table.
        static T MapRow<T>(string select, Func<IDataReader, T> map)
        {
            using var connection = new NpgsqlConnection(GtfsDatabase.ConnectionString);
            connection.Open();
            using var reader = new NpgsqlCommand("SELECT " + select, connection).ExecuteReader();
            reader.Read();
            return map(reader);
        }
        // The interval 25:10 maps to 01:10 and 25:11 to 01:11, so times wrap into one day. A null
        // expected departure and a null departure delay are allowed.
        var route = MapRow("'A1' agency_id, '' agency_name, 'R2' route_id, '2' route_short_name, '' route_long_name, NULL::text route_shortcut, 'Bus' route_type, "
            + "'T3' trip_id, 'S1' stop_id, 2 stop_sequence, interval '25:10' aimed_arrival_time, interval '25:11' expected_arrival_time, 60 arrival_delay, "
            + "interval '25:10' aimed_departure_time, NULL::interval expected_departure_time, NULL::int departure_delay", r => new ConnectionRouteMapper(r).Map(r));
        Assert.Equal((new TimeOnly(1, 10), new TimeOnly(1, 11), new TimeOnly(1, 10)), (route.AimedArrivalTime, route.ExpectedArrivalTime, route.AimedDepartureTime));
        // Every text column, the timestamp and trip_pk are null. Only the coordinates and
        // is_active have values.
        var vehicle = MapRow("NULL::text agency_id, NULL::text route_id, NULL::text trip_id, NULL::text stop_id, NULL::text vehicle_label, 52.0::float8 position_latitude, "
            + "4.0::float8 position_longitude, NULL::timestamp vehicle_timestamp, NULL::text route_type, true is_active, NULL::bigint trip_pk", r => new VehiclePositionMapper(r).Map(r));
        Assert.Null(vehicle.VehicleLabel);
        // A vehicle standing still reads back a speed of 0 on every read.
        var location = MapRow("52.0::float8 position_latitude, 4.0::float8 position_longitude, 0::float8 position_speed", r => { var dto = new GnssLocationDto(); dto.UpdateFrom(r); return dto; });
        Assert.Equal(0d, location.Speed);
    }

    [Fact]
    public async Task Routes_ByIdAndByAgency_NumberFirst()
    {
        var route = _services.LoadRouteById("R1");
        // RouteDesc joins the route id to the long name "Centrum - Noord".
        Assert.Equal(("A1", "1", "R1 - Centrum - Noord", 3), (route.AgencyId, route.RouteShortName, route.RouteDesc, route.RouteType));
        Assert.Equal("R10", (await _services.LoadRouteByIdAsync("R10")).RouteId);
        // An unknown id gives null from both the sync and async versions.
        Assert.Null(_services.LoadRouteById("nope"));
        Assert.Null(await _services.LoadRouteByIdAsync("nope"));
        // Numeric ids sort first by number, so 3 comes before 20. The other ids follow as text.
        Assert.Equal(["3", "20", "R1", "R2"], (await _services.LoadRoutesAsync("A1")).Select(x => x.RouteId));
        // Without an agency every route is listed, including R10, which is not in A1's list.
        Assert.Equal(["3", "20", "R1", "R10", "R2"], _services.LoadRoutes().Select(x => x.RouteId));
    }

    [Fact]
    public async Task RouteDestinationsAndShapes()
    {
        // The destination name is prefixed with the stop id, as in "S3 - NOORD".
        Assert.Equal(["S3 - NOORD"], _services.LoadRouteDestinations(Rules, "R1").Select(x => x.StopName));
        Assert.Equal(["S4"], (await _services.LoadRouteDestinationsAsync(Rules, "R2")).Select(x => x.StopId));
        Assert.Empty(await _services.LoadRouteDestinationsAsync(Rules, "nope"));

        // Filtering on short name "1" gives route R1 alone.
        var shapes = await _services.LoadRouteShapesAsync(["1"]);
        var shape = Assert.Single(shapes);
        Assert.Equal(("R1", "SH1", "T1", "Centrum - Noord"), (shape.RouteId, shape.ShapeId, shape.TripId, shape.RouteName));
        // The point distances are the stop distances along SH1: 0, 800 and 2600 m.
        Assert.Equal([0d, 800d, 2600d], shape.Points.Select(p => p.Distance!.Value));
        // With no filter, only R1 and R2 are listed, and routes 3 and 20 do not appear.
        Assert.Equal(["R1", "R2"], (await _services.LoadRouteShapesAsync()).Select(x => x.RouteId));
        // Filtering by trip T3 gives its route, R2.
        Assert.Equal(["R2"], (await _services.LoadRouteShapesAsync(tripIds: ["T3"])).Select(x => x.RouteId));
    }

    [Fact]
    public async Task Stops_ByIdTypeAllAndTitleCase()
    {
        var stop = _services.LoadStopById(Rules, "S1");
        Assert.Equal(("CENTRAAL STATION", "A", "1001", "Stop", 1), (stop.StopName, stop.PlatformCode, stop.StopCode, stop.LocationType, stop.WheelchairBoarding));
        Assert.Equal("DAM", (await _services.LoadStopByIdAsync(Rules, "S2")).StopName);
        Assert.Null(_services.LoadStopById(Rules, "nope"));
        Assert.Null(await _services.LoadStopByIdAsync(Rules, "nope"));

        // The ids are sorted before comparing, so the query's own order is not tested.
        Assert.Equal(["S1", "S2", "S3", "S4", "S5"], (await _services.LoadStopByTypeAsync(Rules, StopType.StopPoint)).Select(x => x.StopId).Order());
        Assert.Equal(["ST"], (await _services.LoadStopByTypeAsync(Rules, StopType.Station)).Select(x => x.StopId));
        // Six stops in total: the five stop points plus station ST.
        Assert.Equal(6, (await _services.LoadStopsAsync(Rules)).Count);
        // Title-cased first, then the rules: "Centraal Station" becomes "CS".
        var titled = (await _services.LoadTitleCaseStopsAsync(Rules)).ToDictionary(x => x.StopId, x => x.StopName);
        Assert.Equal(("CS", "Dam"), (titled["S1"], titled["S2"]));
    }

    [Fact]
    public async Task Stops_Paged_FilteredAndSorted_CountsAllMatches()
    {
        // Stop points only, sorted by Name descending, second page with a page size of two.
        var filter = new DynamicFilterParams
        {
            Filters = [new FilterParam { PropertyName = "LocationType", Operator = "eq", Value = "Stop" }],
            Sorts = [new SortParam { PropertyName = "Name", Descending = true }],
            Pagination = new PaginationParams { PageNumber = 2, PageSize = 2 }
        };
        var page = await _services.LoadStopsAsync(Rules, filter);
        // Stop points by name descending: OOST, NOORD | HAVEN, DAM | CENTRAAL STATION.
        Assert.Equal((5, 2, 2), (page.TotalCount, page.PageNumber, page.PageSize));
        // TotalCount counts all five matches, not only the two rows on the page.
        Assert.Equal(["HAVEN", "DAM"], page.Items.Select(x => x.StopName));
    }

    [Fact]
    public async Task ServiceAlerts_EntitiesOred_CauseAndEffectAnded()
    {
        // Route R1 and stop S4 each match one alert. The entity filters combine with OR, so both
        // alerts come back.
        var both = await _services.LoadServiceAlertsAsync("R1", null, "S4", null, null, null, null);
        Assert.Equal(["No service at Oost", "Route 1 diverted"], both.Select(x => x.DescriptionText).Order());
        // Adding cause Strike keeps only the S4 alert, because cause narrows the result with AND.
        var strike = Assert.Single(await _services.LoadServiceAlertsAsync("R1", null, "S4", null, null, "Strike", null));
        Assert.Equal(("S4", "A1", "NoService", "Unknown"), (strike.StopId, strike.AgencyId, strike.Effect, strike.End));
        Assert.Single(await _services.LoadServiceAlertsAsync(null, null, "S2", null, null, "Construction", "Detour"));
        // Cause Strike together with effect Detour matches neither alert.
        Assert.Empty(await _services.LoadServiceAlertsAsync("R1", null, "S4", null, null, "Strike", "Detour"));
        // Route R2 has no alert.
        Assert.Empty(await _services.LoadServiceAlertsAsync("R2", null, null, null, null, null, null));
    }

    [Fact]
    public async Task TripInfoAndTripStops()
    {
        // Sorted by trip id here, because the result order is not what is being tested.
        var info = _services.LoadTripInfo(["T1", "T2"]).OrderBy(x => x.TripId).ToList();
        Assert.Equal(("T1", "S1", "S3", "NOORD", 100L), (info[0].TripId, info[0].FirstStopId, info[0].LastStopId, info[0].LastStopName, info[0].BlockId));
        // T2's last arrival at 24:20 wraps to 00:20.
        Assert.Equal(new TimeOnly(0, 20), info[1].LastArrivalTime);
        // An empty id list gives an empty result.
        Assert.Empty(_services.LoadTripInfo([]));

        var stops = _services.LoadTripStopInfo(Rules, "T1");
        // Names carry the stop id prefix and are not shortened by Rules here, so S1 stays
        // "CENTRAAL STATION".
        Assert.Equal(["S1 - CENTRAAL STATION", "S2 - DAM", "S3 - NOORD"], stops.Select(x => x.StopName));
        // S2 departs six minutes after now.
        Assert.Equal(TimeOfDay(360), stops[1].DepartureTime);
        // T2, though cancelled in realtime, still lists its three scheduled stops.
        Assert.Equal(3, (await _services.LoadTripStopInfoAsync(Rules, "T2")).Count);

        var byRoute = await _services.LoadTripStopInfoByRouteAsync(Rules, "R2");
        // R2's trip runs in the opposite direction, so each of its stops reads "Terug".
        Assert.Equal([("S1", "Terug"), ("S4", "Terug")], byRoute.Select(x => (x.StopId, x.Direction)));
        var all = await _services.LoadTripStopInfoByAllRouteAsync(Rules, "A1");
        // Across all A1 routes each stop appears once, even S1, which both R1 and R2 serve.
        Assert.Equal(["S1", "S2", "S3", "S4"], all.Select(x => x.StopId));
        Assert.Equal("Heen", all.Single(x => x.StopId == "S2").Direction);
    }

    [Fact]
    public async Task TripShapeAndStops_MissingScheduledStopsAdded()
    {
        var t1 = ReadFixture.TripPk("T1");
        // Three points at 0, 800 and 2600 m, in sequence order, for T1's trip key.
        var shape = await _services.LoadShapeInfoAsync(t1);
        Assert.Equal([(1, 0d), (2, 800d), (3, 2600d)], shape.Select(x => (x.Sequence, x.Distance!.Value)));

        // V1 is on its way to S2 (sequence 2): S1 is passed.
        var stops = await _services.LoadStopInfoAsync(t1, "V1", Rules);
        Assert.Equal([("S1", true), ("S2", false), ("S3", false)], stops.Select(x => (x.StopId, x.HasPassed)));

        // A scheduled stop of T3 whose stop row the function cannot join is added from stop_time.
        var t3 = ReadFixture.TripPk("T3");
        // The new row sits at 23:00 (82800 s) with sequence 3, after S4 in sequence order.
        GtfsDatabase.Scalar($"INSERT INTO gtfs.stop_time (trip_id, trip_pk, stop_id, stop_pk, stop_sequence, arrival_time, departure_time, arrival_seconds, departure_seconds) VALUES ('T3', {t3}, 'S9', 0, 3, '23:00', '23:00', 82800, 82800)");
        // The try/finally removes S9 even if an assertion fails, because the fixture's data is
        // shared.
        try
        {
            var t3Stops = await _services.LoadStopInfoAsync(t3, "V2", Rules);
            Assert.Equal([("S1", 1), ("S4", 2), ("S9", 3)], t3Stops.Select(x => (x.StopId, x.Sequence)));
            // Concurrent calls for the trip each get its stops once.
            for (var round = 0; round < 50; round++)
            {
                // Each round uses a fresh instance with empty caches, so the eight parallel calls
                // race to fill the same cache entry.
                var services = new GtfsDataReadServices(fixture.Db.ReadFactory, fixture.Db.OperatorSettingsProvider,
                    new GTFSServicesSettingsProvider(fixture.Db.ServicesSettings), new(), new(), new(), fixture.Db.LoggerFactory);
                var lists = await Task.WhenAll(Enumerable.Range(0, 8).Select(_ => Task.Run(() => services.LoadStopInfoAsync(t3, "V2", Rules))));
                // Every list must hold S9 exactly once, in third place.
                Assert.All(lists, list => Assert.Equal(["S1", "S4", "S9"], list.Select(x => x.StopId)));
            }
        }
        finally
        {
            GtfsDatabase.Scalar("DELETE FROM gtfs.stop_time WHERE stop_id = 'S9'");
        }

        // T1's points are inserted out of order, and a T3 point is added to check the trip filter.
        GtfsDatabase.Scalar("INSERT INTO gtfs.new_shape (trip_id, sequence, latitude, longitude, realtime_feed_id) VALUES ('T1', 2, 52.2, 4.2, 1), ('T1', 1, 52.1, 4.1, 1), ('T3', 1, 50, 4, 1)");
        try
        {
            // The points come back sorted by sequence and only for T1.
            Assert.Equal([52.1, 52.2], (await _services.LoadNewShapesAsync("T1")).Select(x => x.Latitude));
        }
        finally
        {
            // Clears every new_shape row so other tests see none.
            GtfsDatabase.Scalar("DELETE FROM gtfs.new_shape");
        }
    }
}
