/*
 * Integration tests for the PostgreSQL GTFS layer, all sharing one static database. Tests that
 * touch tables first import the test feed or reset the schema, then call the importer, the
 * per-entity save services, the initial scripts or the in-memory store, and check the results with
 * direct SQL through GtfsDatabase. Keys and Contents each flatten table state into one string, so
 * two runs can be compared with a single equality. Rows and From parse the test feed's CSV text
 * into entity collections, so the save services can be fed the same data the importer reads.
 */
using CultureInfo = System.Globalization.CultureInfo;
using Npgsql;
using Prireto.Integration.GTFS.DataAccess.PostgreSQL.Services;
using Prireto.Integration.GTFS.Entities;
using Prireto.Integration.GTFS.Entities.Collections;
using Prireto.Integration.GTFS.Entities.Enumerations;
using Xunit;

namespace Prireto.Integration.GTFS.DataAccess.PostgreSQL.Tests;

/// <summary>Static import, entity saves, initial scripts, static store and NDOV matching.</summary>
public class StaticTests
{
    /// <summary>
    /// Static, because xUnit builds a new class instance for every test; this keeps every test on
    /// the same database, store and factories.
    /// </summary>
    static readonly GtfsDatabase Db = new();

    /// <summary>
    /// A fresh importer per call, wired to the shared factories, store and settings, so importer
    /// state never carries between tests.
    /// </summary>
    GtfsStaticImporter Importer() => new(Db.WriteFactory, Db.Store, Db.OperatorSettingsProvider, Db.LoggerFactory);

    /// <summary>
    /// Each id is concatenated directly with its surrogate key and sorted by id, so a re-import
    /// that assigns different keys changes the string. The last five fields are row counts for
    /// stop_time, trip_endpoint, calendar_date, transfer and feed_info, joined with ';'.
    /// </summary>
    static string Keys() => Convert.ToString(GtfsDatabase.Scalar("""
        SELECT concat_ws(';', (SELECT string_agg(id || agency_pk, ',' ORDER BY id) FROM gtfs.agency),
            (SELECT string_agg(id || route_pk, ',' ORDER BY id) FROM gtfs.route),
            (SELECT string_agg(id || stop_pk, ',' ORDER BY id) FROM gtfs.stop),
            (SELECT string_agg(id || trip_pk, ',' ORDER BY id) FROM gtfs.trip),
            (SELECT string_agg(service_id || id, ',' ORDER BY service_id) FROM gtfs.calendar),
            (SELECT string_agg(id || sequence || ':' || shape_pk, ',' ORDER BY id, sequence) FROM gtfs.shape),
            (SELECT count(*) FROM gtfs.stop_time), (SELECT count(*) FROM gtfs.trip_endpoint),
            (SELECT count(*) FROM gtfs.calendar_date), (SELECT count(*) FROM gtfs.transfer),
            (SELECT count(*) FROM gtfs.feed_info))
        """))!;

    [Fact]
    public async Task ImportAsync_SecondImportKeepsOneRowPerIdAndTheKeys()
    {
        await Db.ImportTestFeedAsync();
        var first = Keys();
        // The tail ";10;4;3;2;1" means 10 stop times, 4 trip endpoints, 3 calendar dates, 2
        // transfers and 1 feed_info row.
        Assert.EndsWith(";10;4;3;2;1", first);
        Assert.Equal(6L, GtfsDatabase.Count("stop"));
        // The imported stop row holds its parent station's id "ST".
        Assert.Equal("ST", GtfsDatabase.Scalar("SELECT parent_station FROM gtfs.stop WHERE id = 'S1'"));

        // A second import over the filled tables, tagged "again". Equal Keys below shows that each
        // id keeps its surrogate key and gains no duplicate row.
        var again = await Importer().ImportAsync(TestFeed.Build(), GtfsDatabase.Rules, "again");
        Assert.True(again.IsSuccess, again.Message);
        Assert.Equal(first, Keys());
        // The single feed_info row now carries the latest import's tag.
        Assert.Equal("again", GtfsDatabase.Scalar("SELECT tag FROM gtfs.feed_info"));
    }

    [Fact]
    public async Task ImportAsync_MissingMandatoryFileIsAnErrorResponse()
    {
        // The schema is reset so the failure comes from the missing file and not from rows left by
        // earlier tests.
        Db.ResetSchema();
        // The feed is built without stops.txt, a required file, and the error message must name
        // it.
        var response = await Importer().ImportAsync(TestFeed.Build("stops.txt"), GtfsDatabase.Rules);
        Assert.False(response.IsSuccess);
        Assert.Contains("stops.txt", response.Message);

        // Optional files may be absent.
        Db.ResetSchema();
        // With only optional files left out, the import succeeds and all 10 stop times are still
        // written.
        var optional = await Importer().ImportAsync(TestFeed.Build("calendar_dates.txt", "transfers.txt", "feed_info.txt"), GtfsDatabase.Rules);
        Assert.True(optional.IsSuccess, optional.Message);
        Assert.Equal(10L, GtfsDatabase.Count("stop_time"));
    }

    [Fact]
    public void ParseDateOnly_ReadsCompactDates()
    {
        var importer = Importer();
        // 29 February 2024 is accepted as a leap day.
        Assert.Equal(new DateOnly(2024, 2, 29), importer.ParseDateOnly("20240229"));
        // An empty string yields default(DateOnly) rather than an exception.
        Assert.Equal(default, importer.ParseDateOnly(""));
        // Seven digits do not fit the compact yyyyMMdd form, which gives a FormatException.
        Assert.Throws<FormatException>(() => importer.ParseDateOnly("2024011"));
        // 30 February has the right shape but no such day; ThrowsAny accepts any exception derived
        // from ArgumentException.
        Assert.ThrowsAny<ArgumentException>(() => importer.ParseDateOnly("20240230"));
    }

    /// <summary>Every static table's rows, less the columns the two write paths fill differently.</summary>
    static string Contents() => Convert.ToString(GtfsDatabase.Scalar("SELECT concat_ws(E'\\n', " + string.Join(", ",
        "agency calendar calendar_date route shape stop trip stop_time trip_endpoint transfer feed_info".Split(' ').Select(table =>
            $"(SELECT string_agg(j::text, ';' ORDER BY j::text) FROM (SELECT to_jsonb(x) - '{{create_date,shortcut,description,parent_station,wheelchair_boarding,block_id,shape_id,bikes_allowed,accessibility_type}}'::text[] AS j FROM gtfs.{table} x) r)")) + ")"))!;

    /// <summary>
    /// Reads one file of the test feed as dictionaries keyed by header name. The TrimEntries flag
    /// also strips a trailing '\r', and RemoveEmptyEntries drops blank lines. Zip stops at the
    /// shorter side, so a short line leaves out its trailing keys.
    /// </summary>
    static IEnumerable<Dictionary<string, string>> Rows(string file)
    {
        var lines = TestFeed.Files()[file + ".txt"].Split('\n', StringSplitOptions.TrimEntries | StringSplitOptions.RemoveEmptyEntries);
        var header = lines[0].Split(',');
        return lines.Skip(1).Select(line => header.Zip(line.Split(',')).ToDictionary(p => p.First, p => p.Second));
    }

    /// <summary>
    /// Fills a List-derived collection type such as EntityCollection or StopTimeCollection with one
    /// mapped entity per CSV row.
    /// </summary>
    static TC From<TC, T>(string file, Func<Dictionary<string, string>, T> map) where TC : List<T>, new()
    {
        var collection = new TC();
        collection.AddRange(Rows(file).Select(map));
        return collection;
    }

    /// <summary>
    /// Empty CSV fields become null for optional columns such as parent_station, shape_id and
    /// block_id.
    /// </summary>
    static string? NullIfEmpty(string value) => value == "" ? null : value;
    /// <summary>
    /// The invariant culture keeps '.' as the decimal separator whatever the machine's culture.
    /// </summary>
    static double ParseDouble(string value) => double.Parse(value, CultureInfo.InvariantCulture);
    static DateOnly Day(string value) => DateOnly.ParseExact(value, "yyyyMMdd");

    /// <summary>
    /// Hours are taken as written, so "24:06:00" becomes 24, 6, 0 and trips past midnight keep
    /// their times.
    /// </summary>
    static TimeOfDay Time(string value)
    {
        var parts = value.Split(':').Select(int.Parse).ToArray();
        return new TimeOfDay { Hours = parts[0], Minutes = parts[1], Seconds = parts[2] };
    }

    [Fact]
    public async Task SaveServices_WriteTheSameRowsAsTheImport()
    {
        // The importer's output serves as the reference that the save services must reproduce.
        await Db.ImportTestFeedAsync();
        var imported = Contents();

        // After a reset the same feed is written table by table through the save services.
        Db.ResetSchema();
        var services = new GtfsStaticDataWriteServices(Db.WriteFactory, Db.OperatorSettingsProvider, Db.LoggerFactory);
        var rules = GtfsDatabase.Rules;
        // The awaits in the array initializer run one after another in this order, so agencies,
        // calendars, stops and shapes exist before the routes, trips, stop times and transfers
        // that refer to their ids.
        var responses = new[]
        {
            await services.SaveAgenciesAsync(From<EntityCollection<Agency>, Agency>("agency", r => new()
                { Id = r["agency_id"], Name = r["agency_name"], URL = r["agency_url"], Timezone = r["agency_timezone"], LanguageCode = r["agency_lang"] })),
            await services.SaveCalendarsAsync(From<EntityCollection<Calendar>, Calendar>("calendar", r => new()
            {
                ServiceId = r["service_id"], Monday = r["monday"] == "1", Tuesday = r["tuesday"] == "1", Wednesday = r["wednesday"] == "1",
                Thursday = r["thursday"] == "1", Friday = r["friday"] == "1", Saturday = r["saturday"] == "1", Sunday = r["sunday"] == "1",
                StartDate = Day(r["start_date"]), EndDate = Day(r["end_date"])
            })),
            await services.SaveCalendarDatesAsync(From<EntityCollection<CalendarDate>, CalendarDate>("calendar_dates", r => new()
                { ServiceId = r["service_id"], Date = Day(r["date"]), ExceptionType = (ExceptionType)int.Parse(r["exception_type"]) })),
            await services.SaveFeedInfoAsync(Rows("feed_info").Select(r => new FeedInfo
            {
                PublisherName = r["feed_publisher_name"], PublisherUrl = r["feed_publisher_url"], Lang = r["feed_lang"],
                StartDate = r["feed_start_date"], EndDate = r["feed_end_date"], Version = r["feed_version"], Tag = "test"
            }).Single()),
            await services.SaveRoutesAsync(From<EntityCollection<Route>, Route>("routes", r => new()
            {
                Id = r["route_id"], AgencyId = r["agency_id"], ShortName = r["route_short_name"], LongName = r["route_long_name"],
                Type = (RouteType)int.Parse(r["route_type"]), Color = r["route_color"], TextColor = r["route_text_color"]
            }), rules),
            await services.SaveShapesAsync(From<EntityCollection<Shape>, Shape>("shapes", r => new()
            {
                Id = r["shape_id"], Latitude = ParseDouble(r["shape_pt_lat"]), Longitude = ParseDouble(r["shape_pt_lon"]),
                Sequence = int.Parse(r["shape_pt_sequence"]), DistanceTravelled = ParseDouble(r["shape_dist_traveled"])
            })),
            await services.SaveStopsAsync(From<EntityCollection<Stop>, Stop>("stops", r => new()
            {
                Id = r["stop_id"], Code = r["stop_code"], Name = r["stop_name"], Latitude = ParseDouble(r["stop_lat"]), Longitude = ParseDouble(r["stop_lon"]),
                LocationType = (LocationType)int.Parse(r["location_type"]), ParentStation = NullIfEmpty(r["parent_station"]), PlatformCode = r["platform_code"]
            }), rules),
            await services.SaveTripsAsync(From<EntityCollection<Trip>, Trip>("trips", r => new()
            {
                Id = r["trip_id"], RouteId = r["route_id"], ServiceId = r["service_id"], Headsign = r["trip_headsign"],
                Direction = (DirectionType)int.Parse(r["direction_id"]), ShapeId = NullIfEmpty(r["shape_id"]), BlockId = NullIfEmpty(r["block_id"])
            }), rules),
            await services.SaveStopTimesAsync(From<StopTimeCollection, StopTime>("stop_times", r => new()
            {
                TripId = r["trip_id"], StopId = r["stop_id"], StopSequence = int.Parse(r["stop_sequence"]), ArrivalTime = Time(r["arrival_time"]),
                DepartureTime = Time(r["departure_time"]), ShapeDistTravelled = NullIfEmpty(r["shape_dist_traveled"]) is { } d ? ParseDouble(d) : null
            })),
            await services.SaveTransfersAsync(From<TransferCollection, Transfer>("transfers", r => new()
            {
                FromStopId = r["from_stop_id"], ToStopId = r["to_stop_id"], TransferType = (TransferType)int.Parse(r["transfer_type"]),
                MinimumTransferTime = NullIfEmpty(r["min_transfer_time"])
            }))
        };

        // Assert.All reports the first failing save together with its message.
        Assert.All(responses, response => Assert.True(response.IsSuccess, response.Message));
        // Contents leaves out columns that the two write paths fill differently, so only the
        // remaining columns must match.
        Assert.Equal(imported, Contents());
        // 87600 is 24 × 3600 + 20 × 60, a trip arriving at 24:20:00, which is stored as seconds
        // past the service day's start.
        Assert.Contains("\"last_arrival_seconds\": 87600", imported);
    }

    [Fact]
    public async Task RunInitialScriptsAsync_FillsTheMaterializedViews()
    {
        await Db.ImportTestFeedAsync();
        var services = new GtfsStaticDataWriteServices(Db.WriteFactory, Db.OperatorSettingsProvider, Db.LoggerFactory);
        // The import alone leaves trip_info empty; only the initial scripts fill it.
        Assert.Equal(0L, GtfsDatabase.Count("trip_info"));

        await services.RunInitialScriptsAsync(false);
        Assert.Equal(4L, GtfsDatabase.Count("trip_info"));
        Assert.Equal(8L, GtfsDatabase.Count("shape_info"));
        Assert.Equal(6L, GtfsDatabase.Count("stop_info"));
        Assert.Equal(6L, GtfsDatabase.Count("nearest_stop_summary"));
        // With distances present in the feed, shape_info takes T1's values 0, 800 and 2600
        // unchanged.
        Assert.Equal("0,800,2600", GtfsDatabase.Scalar(
            "SELECT string_agg(distance::text, ',' ORDER BY sequence) FROM gtfs.shape_info WHERE trip_id = 'T1'"));
        // The read context is disposed once the trip info has been loaded.
        using (var read = Db.ReadFactory.Create())
            Assert.Equal("NOORD", read.LoadTripInfo(["T2"]).Single().LastStopName);

        // Shape points without a distance get the distance along the shape.
        GtfsDatabase.Scalar("DELETE FROM gtfs.trip WHERE id = 'T3'; UPDATE gtfs.route SET shortcut = NULL; " +
            "UPDATE gtfs.shape SET distance_travelled = NULL WHERE id = 'SH1'");
        // T3 is gone, route shortcuts are cleared and SH1 has no distances, so the scripts must
        // compute the distances and shortcuts themselves.
        await services.RunInitialScriptsAsync(true);
        // Without stored distances, T1's points get the distance along the shape, rounded to 0,
        // 744 and 3377 metres.
        Assert.Equal("0,744,3377", GtfsDatabase.Scalar(
            "SELECT string_agg(round(distance)::text, ',' ORDER BY sequence) FROM gtfs.shape_info WHERE trip_id = 'T1'"));
        // Deleting T3 leaves 3 trips and removes 2 shape_info rows, 8 down to 6.
        Assert.Equal(3L, GtfsDatabase.Count("trip_info"));
        Assert.Equal(6L, GtfsDatabase.Count("shape_info"));
        // The cleared shortcuts are filled again and read "1,2,10" in route_pk order.
        Assert.Equal("1,2,10", GtfsDatabase.Scalar("SELECT string_agg(shortcut, ',' ORDER BY route_pk) FROM gtfs.route"));
    }

    [Fact]
    public async Task Store_AnswersItsLookupsAfterARefresh()
    {
        await Db.ImportTestFeedAsync();
        var store = Db.Store;
        var today = TestFeed.Today;

        // Only the first caller gets to start a refresh; a second try fails while that one is
        // pending.
        Assert.True(store.TryStartRefresh());
        Assert.False(store.TryStartRefresh());
        // The wait task stays pending until RefreshAsync completes and only then finishes.
        var ready = store.WaitUntilReadyAsync();
        Assert.False(ready.IsCompleted);
        await store.RefreshAsync(GtfsDatabase.Rules);
        await ready;

        // Calendar range and weekdays, overridden by calendar dates.
        Assert.True(store.IsServiceActiveOnDate("WD", today));
        Assert.False(store.IsServiceActiveOnDate("WD", today.AddDays(2)));
        Assert.False(store.IsServiceActiveOnDate("WD", today.AddDays(31)));
        Assert.True(store.IsServiceActiveOnDate("EXTRA", today));
        Assert.False(store.IsServiceActiveOnDate("EXTRA", today.AddDays(-1)));

        var t1 = store.TripsById["T1"].TripPk;
        var t2 = store.TripsById["T2"].TripPk;
        var s2 = store.StopsById["S2"].StopPk;
        Assert.Equal(store.StopsById["S1"].StopPk, store.TripInfoByTripPk[t2].FirstStopPk);
        // T2 arrives at 24:20, 87600 seconds, which is after midnight of its service day.
        Assert.Equal(24 * 3600 + 20 * 60, store.TripInfoByTripPk[t2].LastArrivalSeconds);
        Assert.Equal(["T1", "T2"], store.TripInfoByRouteId["R1"].Select(x => x.Trip.Id).Order());
        Assert.Equal([1, 2, 3], store.StopInfoByTripPk[t1].Select(x => x.StopSequence));
        Assert.Equal(3, store.ShapesByTripPk[t1].Length);
        Assert.Equal(2, store.TransfersByFromStopId.Count);
        // ParentStop is the same object as the "ST" entry in StopsById, not a copy.
        Assert.Same(store.StopsById["ST"], store.StopsById["S1"].ParentStop);

        // The trip over midnight departs S2 after the day's other trips, at 24:06.
        var departures = store.ScheduledDeparturesByStopPk[s2];
        // Departures at S2 are ordered by time, so T2 at 24:06 (86760 seconds) comes after T1, at
        // stop index 1, its second stop.
        Assert.Equal(["T1", "T2"], departures.Select(x => x.TripInfo.Trip.Id));
        Assert.Equal((24 * 3600 + 6 * 60, 1), (departures[1].DepartureSeconds, departures[1].StopIndex));

        // A1 is set to a zone with no base UTC offset and A2 to one with a one-hour offset.
        Assert.Equal(TimeSpan.Zero, store.TimeZoneInfoByAgencyId["A1"].BaseUtcOffset);
        Assert.Equal(TimeSpan.FromHours(1), store.TimeZoneInfoByAgencyId["A2"].BaseUtcOffset);
    }

    [Fact]
    public async Task UseNdov_MatchesLinesAndStopsAndNotifies()
    {
        // A separate connection that receives PostgreSQL notifications; the handler records each
        // channel name.
        await using var listener = new NpgsqlConnection(GtfsDatabase.ConnectionString);
        await listener.OpenAsync();
        var channels = new List<string>();
        listener.Notification += (_, e) => channels.Add(e.Channel);

        // The NDOV import fills the maps between line planning numbers and route ids and between
        // stop codes and stop ids, in both directions.
        await Db.ImportTestFeedAsync(useNdov: true);
        var store = Db.Store;
        Assert.Equal(["R1"], store.RouteIdsByNdovPlanningNumber["1"]);
        Assert.Equal("10", store.NdovPlanningNumberByRouteId["R10"]);
        Assert.Equal("S1", store.StopIdByNdovStopCode["1001"]);
        Assert.Equal(["1002"], store.NdovStopCodesByStopId["S2"]);
        Assert.Equal(["R2"], await store.GetActiveRouteIdsForLineAsync("2"));

        // A line whose only route does not run today has no active route.
        GtfsDatabase.Scalar($"INSERT INTO gtfs.calendar_date (service_id, date, exception_type) VALUES ('WD', '{TestFeed.Today:yyyy-MM-dd}', 'Removed')");
        Assert.Empty(await store.GetActiveRouteIdsForLineAsync("2"));

        // A changed stop code re-matches the stops; lines are re-matched whenever routes refresh with NDOV.
        await using (var command = new NpgsqlCommand("LISTEN ndov_stop_mapping_changed; LISTEN route_line_planning_number_changed", listener))
            await command.ExecuteNonQueryAsync();
        GtfsDatabase.Scalar("UPDATE gtfs.stop SET code = '2002' WHERE id = 'S2'");
        await store.UpdateStopsAsync(GtfsDatabase.Rules, true);
        await store.UpdateRoutesAsync(GtfsDatabase.Rules, true);
        // The loop waits until both notifications have arrived, or until a five-second wait ends
        // with nothing received and WaitAsync returns false.
        while (channels.Count < 2 && await listener.WaitAsync(TimeSpan.FromSeconds(5))) { }
        // Ordering the channel names makes the check independent of the order the notifications
        // arrive in.
        Assert.Equal(["ndov_stop_mapping_changed", "route_line_planning_number_changed"], channels.Order());
        // Reloading the mapping makes 2002 resolve to S2 and drops the old code 1002.
        await store.UpdateNdovStopMappingAsync();
        Assert.Equal("S2", store.StopIdByNdovStopCode["2002"]);
        Assert.False(store.StopIdByNdovStopCode.ContainsKey("1002"));

        // An unchanged stop mapping raises nothing.
        await store.UpdateStopsAsync(GtfsDatabase.Rules, true);
        // A false from WaitAsync means one second passed with no notification.
        Assert.False(await listener.WaitAsync(TimeSpan.FromSeconds(1)));
    }
}
