/*
 * Writes GTFS static and realtime data into PostgreSQL through COPY-based bulk inserts. Each
 * static save opens its own connection, streams DTO rows into one table, and then asks the shared
 * static store to reload its lookups for that kind of row. The entity-list overloads turn entities
 * into DTOs and take foreign keys from those lookups, so callers must save parents first: agencies
 * before routes, routes and calendars before trips, and trips and stops before stop times and
 * transfers. A realtime save first inserts a feed row to get an id, then writes vehicle positions
 * and trip updates tagged with that id, and finally calls a database procedure. Child rows of trip
 * updates and alerts find their parent keys in static dictionaries that are reloaded right after
 * each parent COPY.
 */
using Prireto.Common.DataAccess.PostgreSQL;
using Prireto.Integration.GTFS.DataAccess.Domain;
using Microsoft.Extensions.Logging;
using System.Data;
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using Prireto.Common.DataAccess.Interfaces;
using Prireto.Integration.GTFS.DataAccess.Interfaces;
using Prireto.Integration.GTFS.Domain;
using Prireto.Integration.GTFS.Entities;
using Prireto.Integration.GTFS.Entities.Enumerations;
using Prireto.Integration.GTFS.DataAccess.PostgreSQL.Extensions;
using Microsoft.EntityFrameworkCore;
using Npgsql;
using TimeZoneConverter;

namespace Prireto.Integration.GTFS.DataAccess.PostgreSQL.AppCode;

/// <summary>
/// The primary constructor passes everything except the static store to GTFSDataContext; this class
/// keeps the store for key lookups and cache reloads.
/// </summary>
public class GtfsDataWriteContext(
    IDataContextRegistry dbContextRegistry,
    string connectionString,
    NpgsqlDataSource dataSource,
    IGtfsStaticStore gtfsStaticStore,
    ILoggerFactory loggerFactory,
    string context = "") : GTFSDataContext(dbContextRegistry, connectionString, dataSource, loggerFactory, context)
{
    /// <summary>
    /// Lookups of saved static rows by their GTFS id. Saves reload parts of it after their COPY,
    /// and the mappers and realtime streams read primary keys from it.
    /// </summary>
    private IGtfsStaticStore _gtfsStaticStore = gtfsStaticStore;
    private readonly ILogger<GtfsDataWriteContext> _logger = loggerFactory.CreateLogger<GtfsDataWriteContext>();

    public async Task SaveAgenciesAsync(IAsyncEnumerable<AgencyDto> agencies)
    {
        // The connection is disposed when the method returns. The builder leaves out agencyPk so
        // the database assigns it, and runs the DTO's before and after SQL around the copy.
        await using var connection = await GetOpenNpgsqlConnectionAsync();

        // WHEN we use COPY into the DB
        await new BulkInsertBuilder<AgencyDto>(connection)
            .Schema(SchemaName)
            .Table("agency")
            .DirectCopy()
            .ExcludeColumns(["agencyPk"])
            .BeforeExecuteSql(AgencyDto.BeforeInsertSql)
            .AfterExecuteSql(AgencyDto.AfterInsertSql)
            .ExecuteAsync(agencies);
        
        // The reload comes after the COPY so the store holds the new AgencyPk values that route
        // mapping reads.
        await this._gtfsStaticStore.UpdateAgenciesAsync();
    }

    public async Task SaveCalendarsAsync(IAsyncEnumerable<CalendarDto> calendars)
    {
        await using var connection = await GetOpenNpgsqlConnectionAsync();

        // WHEN we use COPY into the DB
        await new BulkInsertBuilder<CalendarDto>(connection)
            .Schema(SchemaName)
            .Table("calendar")
            .ExcludeColumns(["id"])
            .DirectCopy()
            .BeforeExecuteSql(CalendarDto.BeforeInsertSql)
            .AfterExecuteSql(CalendarDto.AfterInsertSql)
            .ExecuteAsync(calendars);

        // Both calendar keys and service keys are reloaded, because trips resolve their ServiceId
        // through ServicePks.
        await this._gtfsStaticStore.UpdateCalendarPksAsync();
        await this._gtfsStaticStore.UpdateServicePksAsync();
    }

    public async Task SaveCalendarDatesAsync(IAsyncEnumerable<CalendarDateDto> calendarDates)
    {
        await using var connection = await GetOpenNpgsqlConnectionAsync();

        // WHEN we use COPY into the DB
        await new BulkInsertBuilder<CalendarDateDto>(connection)
            .Schema(SchemaName)
            .Table("calendar_date")
            .ExcludeColumns(["id"])
            .DirectCopy()
            .BeforeExecuteSql(CalendarDateDto.BeforeInsertSql)
            .AfterExecuteSql(CalendarDateDto.AfterInsertSql)
            .ExecuteAsync(calendarDates);
        
        // Service keys are loaded here only if the store has none yet. SaveCalendarsAsync already
        // loads them, but saving calendar dates without calendars still needs them.
        if (!this._gtfsStaticStore.ServicePks.Any()) 
            await this._gtfsStaticStore.UpdateServicePksAsync();

        await this._gtfsStaticStore.UpdateCalendarsAsync();
    }

    public async Task SaveRoutesAsync(IAsyncEnumerable<RouteDto> routes, IDictionary<string, string> rules,
        bool updateRouteShortcut, bool useNdov = false)
    {
        await using var connection = await GetOpenNpgsqlConnectionAsync();

        // WHEN we use COPY into the DB
        await new BulkInsertBuilder<RouteDto>(connection)
            .Schema(SchemaName)
            .Table("route")
            .DirectCopy()
            .ExcludeColumns(["routePk", "normalizedLongName", "linePlanningNumber"])
            .BeforeExecuteSql(RouteDto.BeforeInsertSql)
            .AfterExecuteSql(RouteDto.AfterInsertSql)
            .ExecuteAsync(routes);
        
        // The procedure runs through the EF Core Database facade, not through the Npgsql
        // connection used for the copy.
        if (updateRouteShortcut)
            await Database.ExecuteSqlInterpolatedAsync($"CALL gtfs.update_route_shortcut()");

        // rules and useNdov are used only by the store's route reload; this class does nothing
        // else with them.
        await _gtfsStaticStore.UpdateRoutesAsync(rules, useNdov);
    }

    public async Task SaveShapesAsync(IAsyncEnumerable<ShapeDto> shapes)
    {
        await using var connection = await GetOpenNpgsqlConnectionAsync();

        // WHEN we use COPY into the DB
        await new BulkInsertBuilder<ShapeDto>(connection)
            .Schema(SchemaName)
            .Table("shape")
            .DirectCopy()
            .ExcludeColumns(["shapePk"])
            .BeforeExecuteSql(ShapeDto.BeforeInsertSql)
            .AfterExecuteSql(ShapeDto.AfterInsertSql)
            .ExecuteAsync(shapes);
        
        // Reloads ShapePkById, which trip mapping uses for the optional shape key.
        await this._gtfsStaticStore.UpdateShapesAsync();
    }

    public async Task SaveStopsAsync(IAsyncEnumerable<StopDto> stops, IDictionary<string, string> rules, bool useNdov = false)
    {
        // normalizedName, normalizedTtsName, normalizedParentStation and parentStop are left out
        // of the COPY, so the DTO does not supply them.
        await using var connection = await GetOpenNpgsqlConnectionAsync();

        // WHEN we use COPY into the DB
        await new BulkInsertBuilder<StopDto>(connection)
            .Schema(SchemaName)
            .Table("stop")
            .DirectCopy()
            .ExcludeColumns(["stopPk", "normalizedName", "normalizedTtsName", "normalizedParentStation", "parentStop"])
            .BeforeExecuteSql(StopDto.BeforeInsertSql)
            .AfterExecuteSql(StopDto.AfterInsertSql)
            .ExecuteAsync(stops);

        // The StopsById reload feeds transfers, stop times and the realtime streams.
        await _gtfsStaticStore.UpdateStopsAsync(rules, useNdov);
    }

    public async Task SaveStopTimesAsync(IAsyncEnumerable<StopTimeDto> stopTimes, IAsyncEnumerable<TripEndpointDto> tripEndpoints)
    {
        // Stop times and trip endpoints share one connection. Only trip_endpoint is truncated
        // before its copy, so it holds just this batch, while stop_time rows are added to what is
        // already there.
        await using var connection = await GetOpenNpgsqlConnectionAsync();

        // WHEN we use COPY into the DB
        await new BulkInsertBuilder<StopTimeDto>(connection)
            .Schema(SchemaName)
            .Table("stop_time")
            .DirectCopy()
            .ExcludeColumns(["stop"])
            .BeforeExecuteSql(StopTimeDto.BeforeInsertSql)
            .AfterExecuteSql(StopTimeDto.AfterInsertSql)
            .ExecuteAsync(stopTimes);

        // WHEN we use COPY into the DB
        await new BulkInsertBuilder<TripEndpointDto>(connection)
            .Schema(SchemaName)
            .Table("trip_endpoint")
            .DirectCopy()
            .RunTruncate()
            .ExcludeColumns(["id"])
            .ExecuteAsync(tripEndpoints);
        
        // Reloads the endpoint data in the store after both tables are written.
        await _gtfsStaticStore.UpdateTripEndpointsAsync();
    }

    public async Task SaveTransfersAsync(IAsyncEnumerable<TransferDto> transfers)
    {
        await using var connection = await GetOpenNpgsqlConnectionAsync();

        // WHEN we use COPY into the DB
        await new BulkInsertBuilder<TransferDto>(connection)
            .Schema(SchemaName)
            .Table("transfer")
            .DirectCopy()
            .BeforeExecuteSql(TransferDto.BeforeInsertSql)
            .AfterExecuteSql(TransferDto.AfterInsertSql)
            .ExecuteAsync(transfers);

        // Transfers are written without excluding any column.
        await _gtfsStaticStore.UpdateTransfersAsync();
    }

    public async Task SaveTripsAsync(IAsyncEnumerable<TripDto> trips, IDictionary<string, string> rules)
    {
        await using var connection = await GetOpenNpgsqlConnectionAsync();

        // WHEN we use COPY into the DB
        await new BulkInsertBuilder<TripDto>(connection)
            .Schema(SchemaName)
            .Table("trip")
            .DirectCopy()
            .ExcludeColumns(["tripPk", "normalizedHeadsign"])
            .BeforeExecuteSql(TripDto.BeforeInsertSql)
            .AfterExecuteSql(TripDto.AfterInsertSql)
            .ExecuteAsync(trips);

        // Reloads TripsById, which stop time mapping and the realtime streams rely on.
        await _gtfsStaticStore.UpdateTripsAsync(rules);
    }

    // Entity-list forms of the saves above (GtfsStaticDataWriteServices): each maps its entities
    // through the To*Dto mappers, resolving keys through the static store as the importer does,
    // and writes through the same COPY path. Rows whose required keys do not resolve are skipped;
    // optional keys that do not resolve stay null.
    public Task SaveAgenciesAsync(IList<Agency> agencies) =>
        SaveAgenciesAsync(agencies.Select(x => x.ToAgencyDto()).ToAsyncEnumerable());

    /// <summary>
    /// No key lookup is needed; calendars are mapped one to one.
    /// </summary>
    public Task SaveCalendarsAsync(IList<Calendar> calendars) =>
        SaveCalendarsAsync(calendars.Select(x => x.ToCalendarDto()).ToAsyncEnumerable());

    /// <summary>
    /// A ServiceId missing from CalendarPks yields the dictionary's default value, and that row is
    /// still written.
    /// </summary>
    public Task SaveCalendarDatesAsync(IList<CalendarDate> calendarDates) =>
        SaveCalendarDatesAsync(calendarDates
            .Select(x => x.ToCalendarDateDto(_gtfsStaticStore.CalendarPks.GetValueOrDefault(x.ServiceId!))).ToAsyncEnumerable());

    /// <summary>
    /// Routes with no agency id, or an id the store does not know, are dropped. useNdov is not
    /// passed on, so the route reload runs with false.
    /// </summary>
    public Task SaveRoutesAsync(IList<Route> routes, IDictionary<string, string> rules, bool updateRouteShortcut) =>
        SaveRoutesAsync(routes.Where(x => x.AgencyId != null && _gtfsStaticStore.AgenciesById.ContainsKey(x.AgencyId))
            .Select(x => x.ToRouteDto(_gtfsStaticStore.AgenciesById[x.AgencyId!].AgencyPk)).ToAsyncEnumerable(), rules, updateRouteShortcut);

    /// <summary>
    /// Every shape is mapped with the fixed argument 1.
    /// </summary>
    public Task SaveShapesAsync(IList<Shape> shapes) =>
        SaveShapesAsync(shapes.Select(x => x.ToShapeDto(1)).ToAsyncEnumerable());

    /// <summary>
    /// Stops are not filtered, and useNdov stays false.
    /// </summary>
    public Task SaveStopsAsync(IList<Stop> stops, IDictionary<string, string> rules) =>
        SaveStopsAsync(stops.Select(x => x.ToStopDto()).ToAsyncEnumerable(), rules);

    /// <summary>
    /// A transfer is dropped unless both its from-stop and its to-stop are known to the store.
    /// </summary>
    public Task SaveTransfersAsync(IList<Transfer> transfers) =>
        SaveTransfersAsync(transfers
            .Where(x => _gtfsStaticStore.StopsById.ContainsKey(x.FromStopId!) && _gtfsStaticStore.StopsById.ContainsKey(x.ToStopId!))
            .Select(x => x.ToTransferDto(_gtfsStaticStore.StopsById[x.FromStopId!].StopPk, _gtfsStaticStore.StopsById[x.ToStopId!].StopPk))
            .ToAsyncEnumerable());

    /// <summary>
    /// The route is required; the service and shape keys are optional. A blank id, or one the store
    /// does not know, becomes null.
    /// </summary>
    public Task SaveTripsAsync(IList<Trip> trips, IDictionary<string, string> rules) =>
        SaveTripsAsync(trips.Where(x => x.RouteId != null && _gtfsStaticStore.RoutesById.ContainsKey(x.RouteId))
            .Select(x => x.ToTripDto(_gtfsStaticStore.RoutesById[x.RouteId!].RoutePk,
                string.IsNullOrWhiteSpace(x.ServiceId) ? null : _gtfsStaticStore.ServicePks.GetValueOrDefault(x.ServiceId),
                string.IsNullOrWhiteSpace(x.ShapeId) ? null : _gtfsStaticStore.ShapePkById.GetValueOrDefault(x.ShapeId)))
            .ToAsyncEnumerable(), rules);

    /// <summary>
    /// No stop time mapper exists, so the rows are built here; each trip's endpoints are its lowest
    /// and highest stop sequence.
    /// </summary>
    public Task SaveStopTimesAsync(IList<StopTime> stopTimes)
    {
        // Rows are kept only if both the trip and the stop resolve. A missing arrival or departure
        // becomes a zero TimeSpan, giving 0 seconds. TotalSeconds keeps times past midnight, for
        // example 25:10:00 gives 90600.
        var dtos = stopTimes
            .Where(x => _gtfsStaticStore.TripsById.ContainsKey(x.TripId!) && _gtfsStaticStore.StopsById.ContainsKey(x.StopId!))
            .Select(x => new StopTimeDto
            {
                TripId = x.TripId!,
                TripPk = _gtfsStaticStore.TripsById[x.TripId!].TripPk,
                StopId = x.StopId,
                StopPk = _gtfsStaticStore.StopsById[x.StopId!].StopPk,
                StopSequence = x.StopSequence,
                StopHeadsign = x.StopHeadsign,
                ArrivalTime = x.ArrivalTime.GetValueOrDefault().ToTimeOnly(),
                ArrivalSeconds = x.ArrivalTime.GetValueOrDefault().TotalSeconds,
                DepartureTime = x.DepartureTime.GetValueOrDefault().ToTimeOnly(),
                DepartureSeconds = x.DepartureTime.GetValueOrDefault().TotalSeconds,
                PickupType = (x.PickupType ?? PickupType.Regular).ToString(),
                DropOffType = (x.DropOffType ?? DropOffType.Regular).ToString(),
                ShapeDistTravelled = x.ShapeDistTravelled,
                TimepointType = (x.TimepointType ?? TimePointType.Approximate).ToString()
            }).ToList();

        // Grouping happens only over rows that passed the filter. For a trip with sequences 1, 2
        // and 5, the first stop is sequence 1 with its departure, and the last stop is sequence 5
        // with its arrival. MinBy and MaxBy cannot get an empty group.
        var endpoints = dtos.GroupBy(x => x.TripPk).Select(g =>
        {
            var first = g.MinBy(x => x.StopSequence)!;
            var last = g.MaxBy(x => x.StopSequence)!;
            return new TripEndpointDto
            {
                TripPk = g.Key,
                FirstStopPk = first.StopPk, FirstStopSequence = first.StopSequence,
                FirstDepartureTime = first.DepartureTime, FirstDepartureSeconds = first.DepartureSeconds,
                LastStopPk = last.StopPk, LastStopSequence = last.StopSequence,
                LastArrivalTime = last.ArrivalTime, LastArrivalSeconds = last.ArrivalSeconds
            };
        });

        // The endpoints query is evaluated lazily during the second COPY, over the already
        // materialised list.
        return SaveStopTimesAsync(dtos.ToAsyncEnumerable(), endpoints.ToAsyncEnumerable());
    }

    public async Task SaveRealtimeAsync(GtfsRealTimeDataContainer container)
    {
        await using var connection = await GetOpenNpgsqlConnectionAsync();
        // One connection carries the feed insert, the child copies and the final procedure call.
        var realtimeFeedId = await SaveRealTimeFeedInfoAsync(container, connection);
        
        // Vehicle positions and trip updates need the new feed id as their foreign key; a feed the
        // container lacks is skipped. The feed info is updated last, after the sets are written.
        if (realtimeFeedId.HasValue)
        {
            if (container.VehiclePositionFeed != null)
                await SaveVehiclePositionsAsync(connection, container.VehiclePositionFeed, realtimeFeedId.Value);
            if (container.TripUpdateFeed != null)
                await SaveTripUpdatesAsync(connection, container.TripUpdateFeed, realtimeFeedId.Value);
            await UpdateRealtimeFeedInfoAsync(connection, realtimeFeedId.Value);
        }
    }

    public async Task<long?> SaveRealTimeFeedInfoAsync(GtfsRealTimeDataContainer container, NpgsqlConnection connection)
    {
        var stopwatch = Stopwatch.StartNew();
        // The timestamp comes from the first feed that has a header timestamp, checked in the
        // order vehicle positions, trip updates, alerts. With none, nothing is inserted and
        // SaveRealtimeAsync writes nothing.
        var timestamp = container.VehiclePositionFeed?.Header?.Timestamp ?? container.TripUpdateFeed?.Header?.Timestamp ??
                        container.ServiceAlertFeed?.Header?.Timestamp;
        if (!timestamp.HasValue)
            return null;

        // Incrementality is taken in the same feed order; the timestamp is converted from its long
        // form by LongToDateTime.
        var entity = new RealTimeFeedDto()
        {
            Incrementality = container.VehiclePositionFeed?.Header.Incrementality ?? container.TripUpdateFeed?.Header.Incrementality ?? container.ServiceAlertFeed?.Header.Incrementality,
            Timestamp = LongToDateTime(timestamp.Value)
        };

        string sql = @"INSERT INTO gtfs.realtime_feed (incrementality, timestamp)
            VALUES (@incrementality, @timestamp) RETURNING id";

        await using var command =
            new NpgsqlCommand(sql, connection);

        command.Parameters.AddWithValue("incrementality", entity.Incrementality!);
        command.Parameters.AddWithValue("timestamp", entity.Timestamp);

        object? id;
        try
        {
            // A unique violation is caught here so the sequence repair below can run; other
            // database errors propagate.
            id = await command.ExecuteScalarAsync();
        }
        catch (PostgresException e) when (e.SqlState == PostgresErrorCodes.UniqueViolation)
        {
            id = null;
        }
        // A null id, or an id the table already holds, is treated as a sign that the serial sequence
        // is out of step with the table. The sequence is moved up to MAX(id) and the same command,
        // with the same parameters, is run once more. If that also returns null, the method returns null.
        if (id == null)
        {
            await FixRealtimeFeedSequenceAsync(connection);
            // If this second run also raises a unique violation, it is not caught.
            id = await command.ExecuteScalarAsync();
        }

        stopwatch.Stop();
        _logger.LogDebug("Inserting realtime feed elapsed in [{elapsed}] ms", stopwatch.ElapsedMilliseconds);
        // The result is returned only if the scalar is a boxed long; any other value gives null.
        return id as long?;
    }

    /// <summary>
    /// Sets the id sequence to the table's current MAX(id) with is_called true, so the next
    /// generated id is one higher; for example, a maximum of 120 gives 121 next.
    /// </summary>
    private static async Task FixRealtimeFeedSequenceAsync(NpgsqlConnection connection)
    {
        string sql = @$"  SELECT setval(
    pg_get_serial_sequence('gtfs.realtime_feed','id'),
    (SELECT COALESCE(MAX(id),0) FROM gtfs.realtime_feed),
    true
  );";

        await using var cmd = new NpgsqlCommand(sql, connection);
        await cmd.ExecuteNonQueryAsync();
    }

    /// <summary>
    /// Runs after the vehicle positions and trip updates for this feed id are written, so the
    /// procedure sees them.
    /// </summary>
    private static async Task UpdateRealtimeFeedInfoAsync(NpgsqlConnection connection, long realtimeFeedId)
    {
        const string sql = "call gtfs.update_realtime_feed(@id)";

        await using var command =
            new NpgsqlCommand(sql, connection);
        command.Parameters.AddWithValue("id", realtimeFeedId);

        await command.ExecuteNonQueryAsync();
    }

    private async Task SaveVehiclePositionsAsync(NpgsqlConnection connection, VehiclePositionFeed feed, long realtimeFeedId)
    {
        var stopwatch = Stopwatch.StartNew();
        // vehicle_position is not truncated, so rows from all feeds remain and are told apart by
        // their feed id.
        await new BulkInsertBuilder<VehiclePositionDto>(connection)
            .Schema(SchemaName)
            .Table("vehicle_position")
            .ExcludeColumns(["id"])
            .DirectCopy()
            .ExecuteAsync(StreamVehiclePositions(feed, realtimeFeedId));

        stopwatch.Stop();
        _logger.LogDebug("Save vehicle positions elapsed in [{elapsed}] ms", stopwatch.ElapsedMilliseconds);
    }

    /// <summary>
    /// These dictionaries are static, so all instances share them. Each save replaces one of them
    /// whole after its parent COPY, and the child streams read it. An id that is not found gives 0.
    /// </summary>
    private static Dictionary<string, long> _tripUpdateLookups = new Dictionary<string, long>();
    private static Dictionary<string, long> _alertLookups = new Dictionary<string, long>();

    /// <summary>
    /// Alerts are not tied to a feed id. Each call truncates and reloads alert and entity_selector,
    /// so they hold only the latest alert feed.
    /// </summary>
    public async Task SaveAlertsAsync(AlertFeed feed)
    {
        var stopwatch = Stopwatch.StartNew();
        await using var connection = await GetOpenNpgsqlConnectionAsync();

        await new BulkInsertBuilder<AlertDto>(connection)
            .Schema(SchemaName)
            .Table("alert")
            .ExcludeColumns(["alertPk"])
            .RunTruncate()
            .DirectCopy()
            .ExecuteAsync(StreamAlerts(feed));

        // Maps alert id to the new AlertPk. This must finish before the entity selector COPY,
        // because StreamEntitySelectors reads the map while that copy pulls rows.
        _alertLookups = await this.Alerts.ToDictionaryAsync(c => c.Id, c => c.AlertPk);
        
        stopwatch.Stop();
        _logger.LogDebug("Save alerts elapsed in [{elapsed}] ms", stopwatch.ElapsedMilliseconds);

        stopwatch.Restart();
        await new BulkInsertBuilder<EntitySelectorDto>(connection)
            .Schema(SchemaName)
            .Table("entity_selector")
            .RunTruncate()
            .ExcludeColumns(["id"])
            .DirectCopy()
            .ExecuteAsync(StreamEntitySelectors(feed));

        stopwatch.Stop();
        _logger.LogDebug("Save entity selectors elapsed in [{elapsed}] ms", stopwatch.ElapsedMilliseconds);
    }

    private async Task SaveTripUpdatesAsync(NpgsqlConnection connection, TripUpdateFeed feed, long realtimeFeedId)
    {
        var stopwatch = Stopwatch.StartNew();
        // trip_update keeps rows from earlier feeds, which the lookup below has to choose between.
        await new BulkInsertBuilder<TripUpdateDto>(connection)
            .Schema(SchemaName)
            .Table("trip_update")
            .ExcludeColumns(["tripUpdatePk"])
            .DirectCopy()
            .ExecuteAsync(StreamTripUpdates(feed, realtimeFeedId));

        // For each trip update id, the row with the highest RealtimeFeedId wins, which is normally
        // the one just written. For example, rows for one id from feeds 7 and 8 give the feed-8
        // pk.
        _tripUpdateLookups = await this.TripUpdates
            .GroupBy(x => x.Id)
            .ToDictionaryAsync(c => c.Key, c => c.OrderByDescending(x => x.RealtimeFeedId).First().TripUpdatePk);
        
        stopwatch.Stop();
        _logger.LogDebug("Save trip updates elapsed in [{elapsed}] ms", stopwatch.ElapsedMilliseconds);

        stopwatch.Restart();
        // Stop time updates depend on _tripUpdateLookups having been reloaded just above.
        await new BulkInsertBuilder<StopTimeUpdateDto>(connection)
            .Schema(SchemaName)
            .Table("stop_time_update")
            .ExcludeColumns(["id"])
            .DirectCopy()
            .ExecuteAsync(StreamStopTimeUpdates(feed, realtimeFeedId));

        stopwatch.Stop();
        _logger.LogDebug("Save stop time updates elapsed in [{elapsed}] ms", stopwatch.ElapsedMilliseconds);
    }

    /// <summary>
    /// An async iterator with no awaits: rows are produced one at a time as the COPY pulls them. A
    /// blank or unknown id gives a null key, and the row is still written.
    /// </summary>
    private async IAsyncEnumerable<VehiclePositionDto> StreamVehiclePositions(VehiclePositionFeed feed, long realtimeFeedId)
    {
        foreach (var item in feed.Items)
        {
            var routePk = !string.IsNullOrWhiteSpace(item.TripRouteId)
                ? _gtfsStaticStore.RoutesById.GetValueOrDefault(item.TripRouteId)?.RoutePk
                : null;

            var stopPk = !string.IsNullOrWhiteSpace(item.StopId)
                ? _gtfsStaticStore.StopsById.GetValueOrDefault(item.StopId)?.StopPk
                : null;

            var tripPk = !string.IsNullOrWhiteSpace(item.TripId)
                ? _gtfsStaticStore.TripsById.GetValueOrDefault(item.TripId)?.TripPk
                : null;

            yield return item.ToVehiclePositionDto(realtimeFeedId, stopPk, tripPk, routePk);
        }
    }

    private async IAsyncEnumerable<AlertDto> StreamAlerts(AlertFeed feed)
    {
        foreach (var item in feed.Items)
        {
            // Each alert is mapped without any key lookup.
            yield return item.ToAlertDto();
        }
    }

    private async IAsyncEnumerable<EntitySelectorDto> StreamEntitySelectors(AlertFeed feed)
    {
        foreach (var entry in feed.Items)
        {
            foreach (var item in entry.InformedEntities)
            {
                // An alert id missing from the lookup gives 0 rather than skipping the selector.
                long alertPk = _alertLookups.GetValueOrDefault(item.AlertId);

                var agencyPk = !string.IsNullOrWhiteSpace(item.AgencyId)
                    ? _gtfsStaticStore.AgenciesById.GetValueOrDefault(item.AgencyId)?.AgencyPk
                    : null;

                var routePk = !string.IsNullOrWhiteSpace(item.RouteId)
                    ? _gtfsStaticStore.RoutesById.GetValueOrDefault(item.RouteId)?.RoutePk
                    : null;

                var stopPk = !string.IsNullOrWhiteSpace(item.StopId)
                    ? _gtfsStaticStore.StopsById.GetValueOrDefault(item.StopId)?.StopPk
                    : null;

                var tripPk = !string.IsNullOrWhiteSpace(item.TripId)
                    ? _gtfsStaticStore.TripsById.GetValueOrDefault(item.TripId)?.TripPk
                    : null;

                // Optional agency, route, stop and trip keys are null when blank or unknown.
                yield return item.ToEntitySelectorDto(alertPk, agencyPk, routePk, stopPk, tripPk);
            }
        }
    }

    private async IAsyncEnumerable<TripUpdateDto> StreamTripUpdates(TripUpdateFeed feed, long realtimeFeedId)
    {
        foreach (var item in feed.Items)
        {
            // The trip and route keys are resolved separately, so either one can be null without
            // the other.
            var tripPk = !string.IsNullOrWhiteSpace(item.TripId)
                ? _gtfsStaticStore.TripsById.GetValueOrDefault(item.TripId)?.TripPk
                : null;

            var routePk = !string.IsNullOrWhiteSpace(item.TripRouteId)
                ? _gtfsStaticStore.RoutesById.GetValueOrDefault(item.TripRouteId)?.RoutePk
                : null;

            yield return item.ToTripUpdateDto(realtimeFeedId, tripPk, routePk);
        }
    }

    private async IAsyncEnumerable<StopTimeUpdateDto> StreamStopTimeUpdates(TripUpdateFeed feed, long realtimeFeedId)
    {
        foreach (var entry in feed.Items)
        {
            foreach (var item in entry.StopTimeUpdates)
            {
                // A trip update id that is not in the lookup gives 0, and the row is still
                // written.
                long tripUpdatePk = _tripUpdateLookups.GetValueOrDefault(item.TripUpdateId);

                var stopPk = !string.IsNullOrWhiteSpace(item.StopId)
                    ? _gtfsStaticStore.StopsById.GetValueOrDefault(item.StopId)?.StopPk
                    : null;
                
                yield return item.ToStopTimeUpdateDto(realtimeFeedId, tripUpdatePk, stopPk);
            }
        }
    }
}
