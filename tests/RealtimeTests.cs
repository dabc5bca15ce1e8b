/*
 * Covers the realtime write path, the reads of what it stores, and the in-memory pieces around it.
 * Most tests start from SaveTwoSnapshotsAsync, which imports the feed and saves two snapshots a
 * minute apart. They then count rows with Count or read them back through the services. The other
 * tests build a COPY save context, a state store, caches or a factory with a bad database name
 * directly. Writer and Read create new service instances on every access. Db is shared by all
 * tests, so each test re-imports the feed or resets the schema before it checks rows.
 */
using System.Collections.Frozen;
using Microsoft.Extensions.Caching.Memory;
using Npgsql;
using Prireto.Common.Abstractions.Caching;
using Prireto.Common.DataAccess.Base;
using Prireto.Integration.GTFS.DataAccess.Domain;
using Prireto.Integration.GTFS.DataAccess.PostgreSQL.AppCode;
using Prireto.Integration.GTFS.DataAccess.PostgreSQL.AppCode.Realtime;
using Prireto.Integration.GTFS.DataAccess.PostgreSQL.Extensions;
using Prireto.Integration.GTFS.DataAccess.PostgreSQL.Services;
using Prireto.Integration.GTFS.Domain;
using Prireto.Integration.GTFS.Domain.API;
using Prireto.Integration.GTFS.Interfaces;
using TransitRealtime;
using Xunit;

namespace Prireto.Integration.GTFS.DataAccess.PostgreSQL.Tests;

/// <summary>Realtime saves and alerts, COPY save context, state store, cleanup, vehicle positions, GTFS-RT state, last-update cache, notifications and per-key caches.</summary>
public class RealtimeTests
{
    static readonly GtfsDatabase Db = new();

    /// <summary>
    /// A new writer on each access, so no writer state carries across calls.
    /// </summary>
    static GTFSRealTimeDataWriteServices Writer => new(Db.WriteFactory, Db.OperatorSettingsProvider, Db.LoggerFactory);

    /// <summary>
    /// Read services with fresh, empty caches on each access.
    /// </summary>
    static GtfsDataReadServices Read => new(Db.ReadFactory, Db.OperatorSettingsProvider,
        new GTFSServicesSettingsProvider(Db.ServicesSettings), new(), new(), new(), Db.LoggerFactory);

    /// <summary>
    /// Counts the rows of a FROM clause that may carry joins and a WHERE.
    /// </summary>
    static long Count(string from) => GtfsDatabase.Count(from);

    /// <summary>The test feed with two snapshots, the second a minute later and 0.001° further north.</summary>
    static async Task<long> SaveTwoSnapshotsAsync()
    {
        await Db.ImportTestFeedAsync();
        // The first snapshot is dated a minute before now, so the second is the newest report for
        // every vehicle.
        var now = TestSnapshot.UnixNow;
        Assert.True((await Writer.SaveRealTimeDataAsync(TestSnapshot.Build(now - 60))).IsSuccess);
        var second = TestSnapshot.Build(now, 0.001);
        // The stored label is the last bracketed token of the feed's label.
        second.VehiclePositionFeed.Items[0].Label = "Bus [12] [V1]";
        Assert.True((await Writer.SaveRealTimeDataAsync(second)).IsSuccess);
        return now;
    }

    [Fact]
    public async Task SaveRealTimeData_LandsWithStaticKeys_StopTimeUpdatesOnTheirFeedsTripUpdate()
    {
        var now = await SaveTwoSnapshotsAsync();

        // Both saves finish with code 'ready'.
        Assert.Equal(2L, Count("realtime_feed WHERE code = 'ready'"));
        // Only the second feed has the timestamp now.
        Assert.Equal(1L, Count($"realtime_feed WHERE timestamp = to_timestamp({now}) AT TIME ZONE 'UTC'"));
        // Six positions, three per feed. Each one joins its trip, route and stop on both key and
        // id.
        Assert.Equal(6L, Count(@"vehicle_position v JOIN gtfs.trip t ON t.trip_pk = v.trip_pk AND t.id = v.trip_id JOIN gtfs.route r
            ON r.route_pk = v.route_pk AND r.id = v.trip_route_id JOIN gtfs.stop s ON s.stop_pk = v.stop_pk AND s.id = v.stop_id"));
        // T2 is cancelled in both feeds and keeps its trip key.
        Assert.Equal(2L, Count("trip_update WHERE schedule_relationship = 'Canceled' AND trip_id = 'T2' AND trip_pk IS NOT NULL"));
        // Each stop time update points at the trip update of its own feed, not an older one.
        Assert.Equal(6L, Count(@"stop_time_update s JOIN gtfs.trip_update u ON u.trip_update_pk = s.trip_update_pk
            AND u.realtime_feed_id = s.realtime_feed_id AND u.id = s.trip_update_id JOIN gtfs.stop st ON st.stop_pk = s.stop_pk"));

        // A container without a feed timestamp writes nothing.
        var empty = TestSnapshot.Build(0);
        // Both header timestamps are cleared.
        empty.VehiclePositionFeed.Header.Timestamp = empty.TripUpdateFeed.Header.Timestamp = null;
        // The save succeeds without writing anything, so the feed count stays at 2.
        Assert.True((await Writer.SaveRealTimeDataAsync(empty)).IsSuccess);
        Assert.Equal(2L, Count("realtime_feed"));

        // A container with one of the two feeds saves that feed's rows.
        var updatesOnly = TestSnapshot.Build(now + 60);
        updatesOnly.VehiclePositionFeed = null;
        var positionsOnly = TestSnapshot.Build(now + 120);
        positionsOnly.TripUpdateFeed = null;
        foreach (var container in new[] { updatesOnly, positionsOnly })
            Assert.True((await Writer.SaveRealTimeDataAsync(container)).IsSuccess);
        const string last = "(SELECT max(id) FROM gtfs.realtime_feed)";
        // updatesOnly is the second-to-last feed, with three trip updates and no positions.
        // positionsOnly is the last feed, with three positions and no trip updates.
        Assert.Equal((3L, 0L, 3L, 0L), (Count($"trip_update WHERE realtime_feed_id = {last} - 1"), Count($"vehicle_position WHERE realtime_feed_id = {last} - 1"),
            Count($"vehicle_position WHERE realtime_feed_id = {last}"), Count($"trip_update WHERE realtime_feed_id = {last}")));

        // A sequence behind the table's highest id is moved up, and the save goes through.
        GtfsDatabase.Scalar("SELECT setval(pg_get_serial_sequence('gtfs.realtime_feed', 'id'), (SELECT max(id) - 1 FROM gtfs.realtime_feed))");
        Assert.True((await Writer.SaveRealTimeDataAsync(TestSnapshot.Build(now + 180))).IsSuccess);
        // 2 feeds from the snapshots, none from the empty container, 2 from the loop and 1 now
        // make 5.
        Assert.Equal(5L, Count("realtime_feed"));
    }

    [Fact]
    public async Task VehiclePositionsAndStates_ReturnTheNewestPositionPerVehicle()
    {
        var now = await SaveTwoSnapshotsAsync();
        var read = Read;

        // Null filters give one row per vehicle.
        Assert.Equal(["V1", "V2", "V3"], (await read.LoadVehiclePositionsAsync(null, null, null)).Select(x => x.VehicleLabel));
        var v1 = Assert.Single(await read.LoadVehiclePositionsAsync("A1", "T1", null));
        // V1 is at the second snapshot's latitude, 52.376 + 0.001, rounded to six places.
        Assert.Equal((52.377, "R1", 1L, "S2", "Bus"), (Math.Round(v1.Location.Latitude, 6), v1.RouteId, v1.TripKey, v1.StopId, v1.RouteType));
        // The timestamp is the second snapshot's Unix time, converted to UTC.
        Assert.Equal(DateTimeOffset.FromUnixTimeSeconds(now).UtcDateTime, v1.Timestamp);

        // Flattens each state to "vehicle data status time". A missing time prints as nothing.
        static IEnumerable<string> Show(IList<GtfsRtState> states) =>
            states.SelectMany(s => s.States.Select(x => $"{s.VehicleId} {x.Data} {x.Status} {x.LastUpdate:T}"));
        var at = $"{v1.Timestamp:T}";
        // This service names the position data "vp". V9 has no rows, so it gets NOK and no time.
        Assert.Equal([$"V1 vp OK {at}", $"V1 trip_update OK {at}", "V9 vp NOK ", "V9 trip_update NOK "],
            Show(await new GtfsDataStateServices(Db.ReadFactory, Db.LoggerFactory).LoadGtfsRtStateAsync(["V1", "V9"])));
        // This other state service names the same data "vehicle_position".
        var upper = new GTFSDataStateServices(Db.ReadFactory, Db.LoggerFactory);
        Assert.Equal([$"V1 vehicle_position OK {at}", $"V1 trip_update OK {at}", "V9 vehicle_position NOK ", "V9 trip_update NOK "],
            Show(upper.LoadGtfsRtState(["V1", "V9"])));
        // The sync and async reads of this service must match.
        Assert.Equal(Show(upper.LoadGtfsRtState(["V1"])), Show(await upper.LoadGtfsRtStateAsync(["V1"])));

        // A later report without coordinates leaves the vehicle at its last position.
        var third = TestSnapshot.Build(now + 60);
        // The third report nulls V2's coordinates.
        third.VehiclePositionFeed.Items[1].Latitude = third.VehiclePositionFeed.Items[1].Longitude = null;
        Assert.True((await Writer.SaveRealTimeDataAsync(third)).IsSuccess);
        using (var context = Db.ReadFactory.Create())
            Assert.Equal(52.3791, Math.Round(context.LoadVehiclePositions(null, "V2", null).Single().Location.Latitude, 6));
    }

    [Fact]
    public async Task SaveAlertData_EachSelectorCarriesItsAlertsKey()
    {
        await Db.ImportTestFeedAsync();
        // The second save replaces the first; its selectors take the new keys.
        for (var i = 0; i < 2; i++)
            Assert.True((await Writer.SaveAlertDataAsync(TestSnapshot.Alerts(TestSnapshot.UnixNow))).IsSuccess);

        // Two alerts remain after two saves, because the second save replaced the first.
        Assert.Equal(2L, Count("alert"));
        // Three selectors, each joining its alert on both key and id.
        Assert.Equal(3L, Count("entity_selector e JOIN gtfs.alert a ON a.alert_pk = e.alert_pk AND a.id = e.alert_id"));
        // AL2's selector links both stop S4 and agency A1.
        Assert.Equal(1L, Count(@"entity_selector e JOIN gtfs.stop s ON s.stop_pk = e.stop_pk AND s.id = 'S4'
            JOIN gtfs.agency a ON a.agency_pk = e.agency_pk AND a.id = 'A1' WHERE e.alert_id = 'AL2'"));
    }

    [Fact]
    public async Task CleanupRealtime_KeepsOnlyTheNewestFeed()
    {
        await SaveTwoSnapshotsAsync();
        var cleanup = new GtfsDataCleanupServices(Db.WriteFactory, new GTFSServicesSettingsProvider(Db.ServicesSettings), Db.LoggerFactory);

        // The cleanup reports true.
        Assert.True(await cleanup.CleanupRealtimeAsync());

        Assert.Equal(1L, Count("realtime_feed"));
        // Each table keeps three rows, all belonging to the one remaining feed.
        foreach (var table in new[] { "vehicle_position", "trip_update", "stop_time_update" })
            Assert.Equal((0L, 3L), (Count($"{table} WHERE realtime_feed_id <> (SELECT id FROM gtfs.realtime_feed)"), Count(table)));
    }

    [Fact]
    public async Task RealtimeImportFinished_RefreshesOnASave_UntilCancelled()
    {
        await Db.ImportTestFeedAsync();
        var refreshed = new TaskCompletionSource();
        using var cancel = new CancellationTokenSource();
        await using var context = Db.ReadFactory.Create();
        // The callback completes refreshed. The listener runs until the token is cancelled.
        var listening = context.RealtimeImportFinishedAsync(() => { refreshed.TrySetResult(); return Task.CompletedTask; }, cancel.Token);
        // Polls pg_stat_activity up to 100 times, 50 ms apart, for the LISTEN session. This keeps
        // the save below from being sent before the listener is ready.
        for (var i = 0; i < 100 && Convert.ToInt64(GtfsDatabase.Scalar("SELECT count(*) FROM pg_stat_activity WHERE datname = "
                 + "current_database() AND query LIKE 'LISTEN realtime_import_finished%'")) == 0; i++)
            await Task.Delay(50);

        Assert.True((await Writer.SaveRealTimeDataAsync(TestSnapshot.Build(TestSnapshot.UnixNow))).IsSuccess);

        // Waits up to ten seconds for the notification to arrive.
        await refreshed.Task.WaitAsync(TimeSpan.FromSeconds(10));
        cancel.Cancel();
        // The listener ends by the cancelled wait throwing, or by its loop seeing the cancellation.
        try { await listening.WaitAsync(TimeSpan.FromSeconds(10)); }
        catch (OperationCanceledException) { }
    }

    [Fact]
    public async Task DtoSaveContext_WritesEveryTableThroughItsWriter()
    {
        // Starts from an empty schema, so the counts reflect only the rows written here.
        Db.ResetSchema();
        // The new feed row supplies the id that every writer stamps on its rows.
        var feedId = Convert.ToInt64(GtfsDatabase.Scalar("INSERT INTO gtfs.realtime_feed (timestamp) VALUES (now()) RETURNING id"));
        // Passing detectDetour: true gives the context a NewShapes writer. Without it, NewShapes
        // is null.
        var context = new GtfsRealtimeDtoSaveContext(GtfsDatabase.ConnectionString, Db.LoggerFactory, detectDetour: true);
        await using (context)
        {
            await context.VehiclePositions.WriteAsync(new() { VehicleLabel = "V7", PositionLatitude = 52.1, Timestamp = 100, Active = true }, feedId);
            context.TripUpdates.Write(new() { Id = "TU7", RouteId = "R1", DirectionId = 1, TripStartTime = new(8, 0) }, feedId);
            await context.StopTimeUpdates.WriteAsync(new() { TripUpdateId = "TU7", StopId = "S2", ArrivalDelay = 30, ArrivalTime = 160 }, feedId);
            context.Alerts.Write(new() { Id = "AL7", End = 2, Cause = "Strike", DescriptionText = "d" }, feedId);
            await context.EntitySelectors.WriteAsync(new() { AlertId = "AL7", TripStartTime = new(8, 0), TripStartDate = TestFeed.Today }, feedId);
            context.NewShapes.Write(new() { TripId = "T1", Sequence = 1, Latitude = 52.2 }, feedId);
            await context.NewShapes.WriteAsync(new() { TripId = "T1", Sequence = 2, Latitude = 52.3 }, feedId);
            Assert.Equal(new GtfsRealtimeSaveResult(1, 1, 1, 1, 1), context.GetResult());
        }

        // The rows are checked after disposal, which completes the writers.
        foreach (var where in new[] { "vehicle_position WHERE vehicle_label = 'V7' AND position_latitude = 52.1 AND timestamp = 100 AND active",
                     "trip_update WHERE route_id = 'R1' AND direction_id = 1 AND trip_start_time = '08:00'",
                     "stop_time_update WHERE stop_id = 'S2' AND arrival_delay = 30 AND arrival_time = 160",
                     "alert WHERE \"end\" = 2 AND cause = 'Strike' AND description_text = 'd'",
                     "entity_selector WHERE alert_id = 'AL7' AND trip_start_time = '08:00' AND trip_start_date IS NOT NULL",
                     "new_shape WHERE latitude = 52.3 AND sequence = 2" })
            Assert.Equal(1L, Count($"{where} AND realtime_feed_id = {feedId}"));
        // The two new_shape rows, one from Write and one from WriteAsync, read back in sequence
        // order.
        Assert.Equal([52.2, 52.3], (await Read.LoadNewShapesAsync("T1")).Select(p => p.Latitude));

        using var withoutDetour = new GtfsRealtimeDtoSaveContext(GtfsDatabase.ConnectionString, Db.LoggerFactory);
        Assert.Null(withoutDetour.NewShapes);

        // A writer that fails to complete makes disposal throw; the other writers still complete.
        var failing = new GtfsRealtimeDtoSaveContext(GtfsDatabase.ConnectionString, Db.LoggerFactory, detectDetour: true);
        // The second, identical (T8, 1) new_shape row is the only difference from a good write.
        // Disposal then throws one PostgresException.
        failing.VehiclePositions.Write(new() { VehicleLabel = "V8", Timestamp = 100 }, feedId);
        failing.NewShapes.Write(new() { TripId = "T8", Sequence = 1 }, feedId);
        failing.NewShapes.Write(new() { TripId = "T8", Sequence = 1 }, feedId);
        Assert.IsType<PostgresException>(Assert.Single((await Assert.ThrowsAsync<AggregateException>(
            async () => await failing.DisposeAsync())).InnerExceptions));
        // V8's position lands, but no T8 shape row does.
        Assert.Equal((1L, 0L), (Count("vehicle_position WHERE vehicle_label = 'V8'"), Count("new_shape WHERE trip_id = 'T8'")));

        // A caller's error before completion reaches the caller; the writer is released and keeps no row.
        await Assert.ThrowsAsync<TimeoutException>(async () =>
        {
            // The context is disposed without completing, because the exception leaves the block
            // first.
            await using var positions = new VehiclePositionDtoSaveContext(
                $"COPY gtfs.vehicle_position ({VehiclePositionDto.GetColumnList()}) FROM STDIN (FORMAT BINARY)", GtfsDatabase.ConnectionString);
            await positions.WriteAsync(new() { VehicleLabel = "V9", Timestamp = 100 }, feedId);
            throw new TimeoutException();
        });
        // No V9 row remains.
        Assert.Equal(0L, Count("vehicle_position WHERE vehicle_label = 'V9'"));
    }

    [Fact]
    public async Task RealtimeStateStore_KeepsNewestPositions_MergesTripUpdates_IndexesSelectorsPerField()
    {
        await Db.ImportTestFeedAsync();
        var store = new GtfsRealtimeStateStore(Db.Store);

        var first = TestSnapshot.Build(200).VehiclePositionFeed.Items;
        store.UpdateVehiclePositions(first);
        // An older report never overwrites a newer one; label "0" falls back to the vehicle id, and is dropped with id 0.
        store.UpdateVehiclePositions([TestSnapshot.Build(100, 1).VehiclePositionFeed.Items[0],
            new() { VehicleId = 0, Label = "0", Timestamp = 300 }, new() { VehicleId = 9, Label = "0", Timestamp = 300 }]);
        // The keys are labels V1 to V3, plus "9" for vehicle id 9, whose label was "0".
        Assert.Equal(["9", "V1", "V2", "V3"], store.VehiclePositions.Keys.Order());
        // V1's entry is still the object from the first report, not the older one.
        Assert.Same(first[0], store.VehiclePositions["V1"]);

        // T1's original and modified updates merge into one: the modified stop times, the later timestamp.
        var updates = TestSnapshot.Build(200).TripUpdateFeed.Items.ToList();
        // The modified update's only stop time.
        var detour = new MTStopTimeUpdate { TripId = "T1", StopId = "S3", StopSequence = 3 };
        updates.Add(new() { Id = "TU1M", TripId = "T1", TripRouteId = "R1", Timestamp = 250, ModifiedTrip = new() { ModificationsId = "M1" }, StopTimeUpdates = [detour] });
        // TX is not kept in TripUpdatesByTrip, whose keys stay T1, T2 and T3.
        updates.Add(new() { Id = "TUX", TripId = "TX", TripRouteId = "RX", Timestamp = 250 });
        store.UpdateTripUpdates(updates);
        var merged = store.TripUpdatesByTrip["T1"];
        // The merged update keeps TU1's id and vehicle. It takes the later timestamp 250 and the
        // modification id.
        Assert.Equal(("TU1", "V1", 250L, "M1"), (merged.Id, merged.VehicleLabel, merged.Timestamp!.Value, merged.ModifiedTrip!.ModificationsId));
        Assert.Same(detour, Assert.Single(merged.StopTimeUpdates));
        Assert.Equal(["T1", "T2", "T3"], store.TripUpdatesByTrip.Keys.Order());
        // By route, the key (R1, T1) holds the modified update TU1M itself.
        Assert.Equal("TU1M", store.TripUpdatesByRoute[("R1", "T1")].Id);

        store.UpdateAlerts(TestSnapshot.Alerts(200).Items);
        // One selector carries both stop S4 and agency A1, so the same object sits in both
        // indexes.
        Assert.Same(Assert.Single(store.EntitySelectorsByStopId["S4"]), Assert.Single(store.EntitySelectorsByAgencyId["A1"]));
        Assert.Equal("AL1", Assert.Single(store.EntitySelectorsByRouteId["R1"]).AlertId);
        // No selector names a trip.
        Assert.Empty(store.EntitySelectorsByTripId);
        // AL1 runs from 23:03:20 to 01:03:20 UTC around 1 January 1970, so it is not active now; an agency with a time zone gets its period.
        var zones = new Dictionary<string, TimeZoneInfo> { ["A1"] = TimeZoneInfo.Utc }.ToFrozenDictionary();
        Assert.False(TestSnapshot.Alerts(200).Items[0].IsActive(new VehiclePosition { AgencyId = "A1" }, zones, out var period));
        Assert.Equal((new DateTime(1, 1, 1, 23, 3, 20).ToLongTimeString(), new DateTime(1, 1, 1, 1, 3, 20).ToLongTimeString()), period);
        // Agency A9 has no time zone entry, and the alert is still inactive.
        Assert.False(TestSnapshot.Alerts(200).Items[0].IsActive(new VehiclePosition { AgencyId = "A9" }, zones, out _));

        // The store decodes the encoded polyline into numbered points, which are checked rounded
        // to five places.
        store.UpdateShapes([new() { ShapeId = "SH9", EncodedPolyline = "_p~iF~ps|U_ulLnnqC_mqNvxq`@" }]);
        Assert.Equal([(0, 38.5, -120.2), (1, 40.7, -120.95), (2, 43.252, -126.453)],
            store.Shapes["SH9"].Select(p => (p.Sequence, Math.Round(p.Latitude, 5), Math.Round(p.Longitude, 5))));

        var name = new TranslatedString();
        name.Translation.Add(new() { Text = "Centraal Station Noord", Language = "nl" });
        // S9's name comes from its translation, and the rules then shorten it.
        store.UpdateStops([new() { StopId = "S9", StopName = name, StopLat = 52.5f }], GtfsDatabase.Rules);
        var stop = store.Stops["S9"];
        // NormalizedName is title-cased and then renamed by the rules. With no type given, the
        // location type reads "Stop".
        Assert.Equal(("Centraal Station Noord", "Cs Noord", "Stop"), (stop.Name, stop.NormalizedName, stop.LocationType));
    }

    [Fact]
    public async Task LastUpdateCache_KeepsEachVehiclesLatestPositionAndItsTripsUpdates()
    {
        // The service is backed by an in-process memory cache.
        var cache = new GTFSLastUpdateCacheServices(new MemoryCacheService(new MemoryCache(new MemoryCacheOptions())));
        // The result is empty before any update.
        Assert.Empty((await cache.GetVehicleLastUpdateAsync()).Value);

        // V1 rides T1, which has a stop time at S2. The second vehicle has a blank label and rides
        // T3.
        await cache.UpdateVehicleLastUpdateAsync([new() { TripId = "T1", StopId = "S2", ArrivalDelay = 60 }, new() { TripId = "T3", StopId = "S1" }],
            [new() { VehicleLabel = "V1", TripId = "T1", Timestamp = 1 }, new() { VehicleLabel = " ", TripId = "T3" }]);
        // A newer position without stop times for its trip keeps the vehicle's earlier updates.
        await cache.UpdateVehicleLastUpdateAsync([], [new() { VehicleLabel = "V1", TripId = "T1", Timestamp = 2 }, new() { VehicleLabel = "V2", TripId = "T3" }]);

        var response = await cache.GetVehicleLastUpdateAsync();
        Assert.True(response.IsSuccess);
        // V1 keeps its S2 update and takes timestamp 2. V2 lists no updates, although T3 had a
        // stop time in the first call. The blank-label vehicle is not kept.
        Assert.Equal(["V1 2 S2:60", "V2  "], response.Value.Select(x =>
            $"{x.Vehicle.VehicleLabel} {x.Vehicle.Timestamp} {string.Join(",", x.Updates.Select(u => $"{u.StopId}:{u.ArrivalDelay}"))}"));
    }

    [Fact]
    public async Task Caches_ShareOneFactoryCallPerKey_AndDropEntriesOnInvalidateAndClear()
    {
        var data = new GtfsDataCache<long, string>();
        // The generic cache is keyed by the length of the string key.
        await CheckCache((k, f) => data.GetAsync(k.Length, f), k => data.Invalidate(k.Length), data.Clear, () => "value");
        var shapes = new ShapeInfoCache();
        await CheckCache(shapes.GetAsync, shapes.Invalidate, shapes.Clear, () => (IList<ShapeJourneyStopShape>)[]);
        var stops = new StopInfoCache();
        await CheckCache(stops.GetAsync, stops.Invalidate, stops.Clear, () => (IList<ShapeJourneyStopStop>)[]);
        var stopTimes = new StopTimeCache();
        await CheckCache(stopTimes.GetAsync, stopTimes.Invalidate, stopTimes.Clear, () => new List<StopTimeCacheItem>());
    }

    static async Task CheckCache<T>(Func<string, Func<Task<T>>, Task<T>> get, Action<string> invalidate, Action clear, Func<T> create)
    {
        var calls = 0;
        var gate = new TaskCompletionSource();
        // Counts each call and blocks until the gate opens, so all eight gets overlap on the same
        // key.
        async Task<T> Factory() { Interlocked.Increment(ref calls); await gate.Task; return create(); }

        var waiting = Enumerable.Range(0, 8).Select(_ => Task.Run(() => get("a", Factory))).ToList();
        gate.SetResult();
        // All eight callers get the same value from a single factory call.
        Assert.Single((await Task.WhenAll(waiting)).Distinct());
        Assert.Equal(1, calls);

        // Calls so far: "a" once (1), then "bb" (2). After the invalidate, "a" again (3) while
        // "bb" stays cached. After the clear, "bb" again (4).
        await get("bb", Factory);
        invalidate("a");
        await Task.WhenAll(get("a", Factory), get("bb", Factory));
        clear();
        await get("bb", Factory);
        Assert.Equal(4, calls);
    }

    [Fact]
    public async Task DatabaseFailure_ComesBackAsErrorResponse()
    {
        // Points the connection at a database name that does not exist.
        var provider = new ConnectionStringProvider(GtfsDatabase.ConnectionString.Replace("Database=", "Database=missing_"));
        var factory = new GtfsDataWriteContextFactory(provider, new DataContextRegistry(), Db.Store, Db.LoggerFactory);
        var services = new GTFSRealTimeDataWriteServices(factory, Db.OperatorSettingsProvider, Db.LoggerFactory);

        var saved = await services.SaveRealTimeDataAsync(TestSnapshot.Build(TestSnapshot.UnixNow));
        var alerts = await services.SaveAlertDataAsync(TestSnapshot.Alerts(TestSnapshot.UnixNow));

        // Both responses report failure and carry a false value.
        Assert.False(saved.IsSuccess || saved.Value || alerts.IsSuccess || alerts.Value);
        // The message carries the connection error, which includes the bad database name.
        Assert.Contains("missing_", saved.Message);
    }
}
