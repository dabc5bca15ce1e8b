/*
 * Exercises stop monitoring, vehicle monitoring and the detour query against a PostgreSQL database
 * loaded with the test feed. Each test first calls SetUpAsync, which imports the static feed, runs
 * the initial scripts and saves one realtime snapshot. A test may change that snapshot before it
 * is saved. Reads then go through a freshly built read-services instance. Some tests change table
 * rows directly with Execute between reads, so later assertions in the same test see the altered
 * rows. Db is static and shared by the class, and each test re-imports the feed before it reads.
 */
using Npgsql;
using Prireto.Integration.GTFS.DataAccess.Domain;
using Prireto.Integration.GTFS.DataAccess.PostgreSQL.Services;
using Prireto.Integration.GTFS.Domain;
using Prireto.Integration.GTFS.Domain.API;
using Prireto.Integration.GTFS.Entities.Enumerations;
using Prireto.Integration.GTFS.Interfaces;
using Xunit;
using ScheduleRelationship = TransitRealtime.TripDescriptor.Types.ScheduleRelationship;

namespace Prireto.Integration.GTFS.DataAccess.PostgreSQL.Tests;

/// <summary>Stop monitoring, vehicle monitoring and detour vehicles.</summary>
public class MonitoringTests
{
    /// <summary>
    /// One database helper for every test in the class. Its factories, settings and logger factory
    /// feed both Services and SetUpAsync.
    /// </summary>
    static readonly GtfsDatabase Db = new();

    /// <summary>
    /// Builds a new read-services instance with three new, empty caches on each call. A read made
    /// after rows were changed therefore does not see entries cached by an earlier instance.
    /// </summary>
    static GtfsDataReadServices Services() => new(Db.ReadFactory, Db.OperatorSettingsProvider,
        new GTFSServicesSettingsProvider(Db.ServicesSettings), new GtfsDataCache<long, List<StopTimeCacheItem>>(),
        new GtfsDataCache<long, IList<ShapeJourneyStopShape>>(), new GtfsDataCache<long, IList<ShapeJourneyStopStop>>(), Db.LoggerFactory);

    /// <summary>Wall-clock time of the test feed: today (plus days) at the given seconds after midnight.</summary>
    static DateTime At(int seconds, int days = 0) => TestFeed.Today.ToDateTime(TimeOnly.MinValue).AddDays(days).AddSeconds(seconds);

    /// <summary>The test feed with shape_info filled and the snapshot (changed by the caller) saved.</summary>
    static async Task SetUpAsync(Action<GtfsRealTimeDataContainer>? change = null)
    {
        // The initial scripts fill shape_info from the imported rows, so they run after the import
        // and before the snapshot is saved.
        await Db.ImportTestFeedAsync();
        await new GtfsStaticDataWriteServices(Db.WriteFactory, Db.OperatorSettingsProvider, Db.LoggerFactory).RunInitialScriptsAsync(false);
        // The caller's change runs on the built snapshot before it is written. Edits such as
        // replacing stop time updates therefore reach the database.
        var snapshot = TestSnapshot.Build(TestSnapshot.UnixNow);
        change?.Invoke(snapshot);
        var saved = await new GTFSRealTimeDataWriteServices(Db.WriteFactory, Db.OperatorSettingsProvider, Db.LoggerFactory)
            .SaveRealTimeDataAsync(snapshot);
        // A failed save stops the test here, with the service's message as the assertion text.
        Assert.True(saved.IsSuccess, saved.Message);
    }

    /// <summary>
    /// Runs one SQL statement on its own connection, outside the services, to change rows between
    /// reads.
    /// </summary>
    static void Execute(string sql)
    {
        using var connection = new NpgsqlConnection(GtfsDatabase.ConnectionString);
        connection.Open();
        using var command = new NpgsqlCommand(sql, connection);
        command.ExecuteNonQuery();
    }

    /// <summary>
    /// Builds a stop time update whose arrival and departure share one delay in seconds. The
    /// relationship is passed as text, such as "Skipped", and defaults to "Scheduled".
    /// </summary>
    static MTStopTimeUpdate StopTime(string updateId, string tripId, string stopId, int sequence, int delay, string relationship = "Scheduled") => new()
    {
        TripUpdateId = updateId, TripId = tripId, StopId = stopId, StopSequence = sequence,
        Arrival = new MTStopTimeEvent { Delay = delay }, Departure = new MTStopTimeEvent { Delay = delay },
        ScheduleRelationship = relationship
    };

    [Fact]
    public async Task LoadStopMonitoringAsync_GivesVisitsAndCancelledTrips()
    {
        await SetUpAsync();
        var services = Services();

        // Agency A1 and stop S1 give one live visit, V2 on T3, and one cancellation, T2 of R1.
        var s1 = (await services.LoadStopMonitoringAsync(GtfsDatabase.Rules, "A1", "S1", null)).Gtfs.ServiceDelivery;
        Assert.Equal("A1", s1.ProducerRef);
        var visit = Assert.Single(s1.StopMonitoringDelivery.MonitoredStopVisit);
        var journey = visit.MonitoredVehicleJourney;
        Assert.Equal(("S1", "V2", "R2", "S4"), (visit.MonitoringRef, journey.VehicleRef, journey.RouteRef, journey.DestinationRef));
        Assert.Equal(DirectionType.OppositeDirection, journey.DirectionRef);
        Assert.Equal("T3", journey.FramedVehicleJourneyRef.DatedVehicleJourneyRef);
        // The aimed arrival is ten minutes after the feed's now. The expected arrival is 30 s
        // later, matching the 30 s arrival delay.
        Assert.Equal(At(TestFeed.Now + 600), journey.MonitoredCall.AimedArrivalTime.DateTime);
        Assert.Equal(At(TestFeed.Now + 630), journey.MonitoredCall.ExpectedArrivalTime!.Value.DateTime);
        Assert.Equal(30, journey.MonitoredCall.ArrivalDelay);
        Assert.True(journey.MonitoredCall.VehicleAtStop);
        var cancelled = Assert.Single(s1.StopMonitoringDelivery.MonitoredStopVisitCancellation);
        Assert.Equal(("S1", "R1", "T2"), (cancelled.MonitoringRef, cancelled.RouteRef, cancelled.FramedVehicleJourneyRef.DatedVehicleJourneyRef));

        // Without a stop: every vehicle's visits, a vehicle's rows together in stop sequence; V1 has passed S1.
        var all = (await services.LoadStopMonitoringAsync(GtfsDatabase.Rules, "A1", null, null)).Gtfs.ServiceDelivery.StopMonitoringDelivery;
        Assert.Equal(["V1/S2", "V1/S3", "V2/S1", "V2/S4"], all.MonitoredStopVisit.Select(x => $"{x.MonitoredVehicleJourney.VehicleRef}/{x.MonitoringRef}"));
        // The cancellations list T2's three stops, since T2 is the cancelled trip.
        Assert.Equal(["S1", "S2", "S3"], all.MonitoredStopVisitCancellation.Select(x => x.MonitoringRef));

        // A trip without a direction gives DirectionType.None; no rows give null, and so does a null agency.
        Execute("UPDATE gtfs.trip SET direction = 'None' WHERE id = 'T3'");
        // With T3's direction set to 'None', its visit at S4 maps to DirectionType.None instead of
        // OppositeDirection.
        var none = await services.LoadStopMonitoringAsync(GtfsDatabase.Rules, "A1", "S4", null);
        Assert.Equal(DirectionType.None, none.Gtfs.ServiceDelivery.StopMonitoringDelivery.MonitoredStopVisit[0].MonitoredVehicleJourney.DirectionRef);
        // Agency A2 has no rows here, so the whole result is null rather than an empty delivery.
        Assert.Null(await services.LoadStopMonitoringAsync(GtfsDatabase.Rules, "A2", "S1", null));
        Assert.Null(await services.LoadStopMonitoringAsync(GtfsDatabase.Rules, null, "S1", null));
    }

    [Fact]
    public async Task LoadRawStopMonitoringAsync_AddsScheduledStopsAndRepairsTimesAfterMidnight()
    {
        // V3's trip T2 runs 23:50, 24:05, 24:20 and is two minutes late at S1.
        await SetUpAsync(snapshot =>
        {
            // T2 is cancelled in the default snapshot. Marking it Scheduled with a single update
            // at S1 puts it back among the realtime rows.
            var update = snapshot.TripUpdateFeed.Items.Single(x => x.TripId == "T2");
            update.ScheduleRelationship = ScheduleRelationship.Scheduled;
            update.StopTimeUpdates = [StopTime("TU2", "T2", "S1", 1, 120)];
        });

        // The stop filter leaves only S1 in the realtime rows; the code adds S2 and S3 from the timetable.
        var rows = await Services().LoadRawStopMonitoringAsync(GtfsDatabase.Rules, "A1", "S1", "V3");

        // Only S1 comes from realtime. S2 and S3 follow it from the timetable in stop sequence.
        Assert.Equal(["S1", "S2", "S3"], rows.Select(x => x.StopId));
        Assert.Equal([true, false, false], rows.Select(x => x.IsRealtime));
        // Times past midnight roll into the next day. 24:05 is 86700 s, which becomes 300 s on day
        // +1, and 24:20 becomes 1200 s on day +1. 23:50 stays at 85800 s today.
        Assert.Equal([At(85800), At(300, 1), At(1200, 1)], rows.Select(x => x.AimedArrivalDate.DateTime));
        // The 120 s delay at S1 carries on to the timetable stops: 85800 + 120 = 85920, 300 + 120
        // = 420, and 1200 + 120 = 1320.
        Assert.Equal([At(85920), At(420, 1), At(1320, 1)], rows.Select(x => x.ExpectedArrivalDate!.Value.DateTime));
        // The remaining distances are the stops' distances along T2's shape, measured from S1 at
        // 0.
        Assert.Equal([0d, 800d, 2600d], rows.Select(x => x.RemainingDistance));
        Assert.All(rows, x => Assert.Equal(("V3", "T2"), (x.VehicleLabel, x.TripId)));

        // V3 has no row at S4: its last known stop, S1, gives the trip's stops from the timetable.
        var fallback = await Services().LoadRawStopMonitoringAsync(GtfsDatabase.Rules, "A1", "S4", "V3");
        // All three rows are timetable rows, with the same aimed times as the filtered read.
        Assert.Equal([(false, At(85800)), (false, At(300, 1)), (false, At(1200, 1))], fallback.Select(x => (x.IsRealtime, x.AimedArrivalDate.DateTime)));
    }

    [Fact]
    public async Task LoadVehicleMonitoringConnectionAsync_GivesMonitoredAndOnwardCallsWithRemainingDistance()
    {
        await SetUpAsync();
        var services = Services();

        // One delivery is returned, holding exactly one activity for V1.
        var delivery = Assert.Single((await services.LoadVehicleMonitoringConnectionAsync(GtfsDatabase.Rules, "A1", "V1")).Gtfs.ServiceDelivery.VehicleMonitoringDelivery);
        var journey = Assert.Single(delivery.VehicleActivity).MonitoredVehicleJourney;
        Assert.Equal(("V1", "T1", "S1", "S3", DirectionType.OneDirection), (journey.VehicleRef, journey.TripRef, journey.OriginRef, journey.DestinationRef, journey.DirectionRef));
        Assert.Equal((52.3760, 4.8970), (journey.VehicleLocation.Latitude, journey.VehicleLocation.Longitude));

        // The vehicle is in transit to S2 (800 m along the shape): its remaining distance is 0, S3's is 2600 - 800.
        var call = journey.MonitoredCall;
        Assert.Equal(("S2", 2, "IN_TRANSIT_TO", 0d), (call.StopPointRef, call.StopSequence, call.VehicleStopStatus, call.RemainingDistance));
        // S2 is aimed at now + 300 s and expected 60 s later.
        Assert.Equal((At(TestFeed.Now + 300), At(TestFeed.Now + 360)), (call.AimedArrivalTime.DateTime, call.ExpectedArrivalTime!.Value.DateTime));
        var onward = Assert.Single(journey.OnwardCalls.OnwardCall);
        // S3's 120 s arrival delay differs from the 60 s at S2, so each call carries its own
        // stop's delay.
        Assert.Equal(("S3", 3, 1800d, 120), (onward.StopPointRef, onward.StopSequence, onward.RemainingDistance, onward.ArrivalDelay));

        // The journey carries its trip's schedule relationship, not its stop's: V3's trip is cancelled.
        var cancelled = Assert.Single(Assert.Single((await services.LoadVehicleMonitoringConnectionAsync(GtfsDatabase.Rules, "A1", "V3"))
            .Gtfs.ServiceDelivery.VehicleMonitoringDelivery).VehicleActivity).MonitoredVehicleJourney;
        Assert.Equal(("Scheduled", "Canceled"), (journey.TripScheduleRelationship, cancelled.TripScheduleRelationship));

        // Every vehicle of the agency: one activity each, its distances measured on its own trip's shape.
        var all = Assert.Single((await services.LoadVehicleMonitoringConnectionAsync(GtfsDatabase.Rules, "A1", null)).Gtfs.ServiceDelivery.VehicleMonitoringDelivery);
        // Each string lists the monitored call, then the onward calls. V2's S4 lies 3000 m along
        // T3's shape. V3 starts at S1 with 0 because its trip is measured from its own first stop.
        Assert.Equal(["V1 S2:0 S3:1800", "V2 S1:0 S4:3000", "V3 S1:0 S2:800 S3:2600"], all.VehicleActivity.Select(x => x.MonitoredVehicleJourney).Select(j =>
            $"{j.VehicleRef} {j.MonitoredCall.StopPointRef}:{j.MonitoredCall.RemainingDistance}" + string.Concat(j.OnwardCalls.OnwardCall.Select(c => $" {c.StopPointRef}:{c.RemainingDistance}"))));

        // A null agency gives null, as it does in stop monitoring.
        Assert.Null(await services.LoadVehicleMonitoringConnectionAsync(GtfsDatabase.Rules, null, "V1"));
    }

    [Fact]
    public async Task LoadStaticStopMonitoringAsync_GivesNextArrivalsUpToLimit()
    {
        await SetUpAsync();
        // T2, at 23:50 and after midnight, would join the next arrivals late in the day.
        Execute("DELETE FROM gtfs.stop_time WHERE trip_id = 'T2'");

        // The dictionary holds the renaming rules, mapping a stop name to its short form. The 3 is
        // the number of arrivals returned.
        var rows = await Services().LoadStaticStopMonitoringAsync(new Dictionary<string, string> { ["CENTRAAL STATION"] = "CS" }, 3);

        // T1 left S1 five minutes ago; the rules rename S1.
        Assert.Equal(["T1/S2/DAM", "T3/S1/CS", "T1/S3/NOORD"], rows.Select(x => $"{x.TripId}/{x.StopId}/{x.StopName}"));
        // Arrivals from different trips are ordered by time, at +300, +600 and +900 s.
        Assert.Equal([At(TestFeed.Now + 300), At(TestFeed.Now + 600), At(TestFeed.Now + 900)], rows.Select(x => x.AimedArrivalDate.DateTime));
        // The first row also carries its shape distance, block and shape id from the timetable.
        Assert.Equal((800d, 100L, "SH1"), (rows[0].ShapeDistTravelled, rows[0].BlockId, rows[0].ShapeId));
    }

    [Fact]
    public async Task LoadDetourVehiclesAsync_GivesVehiclesOnNewShapes_AndSkippedStopsAreDetours()
    {
        // V1's update skips S2.
        await SetUpAsync(snapshot =>
            snapshot.TripUpdateFeed.Items.Single(x => x.TripId == "T1").StopTimeUpdates[0] = StopTime("TU1", "T1", "S2", 2, 0, "Skipped"));
        // LoadDetourVehiclesAsync is called on a context from the read factory, not on the
        // services.
        await using (var context = Db.ReadFactory.Create("test"))
        {
            // The skipped stop alone does not make V1 a detour vehicle. It is reported only once
            // T1 has rows in new_shape.
            Assert.Empty(await context.LoadDetourVehiclesAsync());
            Execute("INSERT INTO gtfs.new_shape (trip_id, sequence, latitude, longitude) VALUES ('T1', 1, 52.3781, 4.9001), ('T1', 2, 52.3900, 4.9200)");
            Assert.Equal(["V1"], await context.LoadDetourVehiclesAsync());
        }

        var rows = await Services().LoadRawStopMonitoringAsync(GtfsDatabase.Rules, "A1", null, "V1");
        // In the raw rows, the skipped S2 is flagged as a detour while S3 stays a normal scheduled
        // stop.
        Assert.Equal([("S2", "Skipped", true), ("S3", "Scheduled", false)], rows.Select(x => (x.StopId, x.StopScheduleRelationship, x.IsDetour)));
        // A skipped stop has no expected arrival.
        Assert.Null(rows[0].ExpectedArrivalDate);
    }
}
