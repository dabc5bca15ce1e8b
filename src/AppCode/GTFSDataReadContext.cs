/*
 * Reads GTFS transit data and NDOV lookup tables from PostgreSQL for the rest of the program, and
 * listens for database notifications. Each public load method opens its own connection, disposes
 * it on return, and either queries inline or passes the connection to a private Do method. The Do
 * methods build the SQL, bind Npgsql parameters, and map each row to a domain object through a
 * mapper class or an UpdateFrom or ToStaticDto extension. The SQL prefixes are built once in the
 * constructor from the base context's SchemaName and extended per call with WHERE and ORDER BY
 * clauses, while the inline queries name the gtfs schema directly. The listener methods keep one
 * connection open on a LISTEN channel and run a callback for each notification until cancelled.
 */
using System.Data;
using System.Data.Common;
using System.Text;
using Prireto.Common.Core.Extensions;
using Prireto.Common.DataAccess.Interfaces;
using Prireto.Common.DataAccess.PostgreSQL.Extensions;
using Prireto.Integration.GTFS.DataAccess.Domain;
using Prireto.Integration.GTFS.DataAccess.PostgreSQL.Extensions;
using Prireto.Integration.GTFS.DataAccess.PostgreSQL.Mappers;
using Prireto.Integration.GTFS.Domain.API;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using Npgsql;

namespace Prireto.Integration.GTFS.DataAccess.PostgreSQL.AppCode;

/// <inheritdoc />
public class GTFSDataReadContext : GTFSDataContext
{
    /// <summary>
    /// SQL prefixes filled once by the constructor. The Do methods append WHERE and ORDER BY
    /// clauses to the table and view texts, and use the function-call texts as they are, binding
    /// the @ parameters named inside them.
    /// </summary>
    private readonly string _vehiclePositionsSql;
    private readonly string _serviceAlertsSql;
    private readonly string _shapeInfoSql;
    private readonly string _shapeStopInfoSql;
    private readonly string _stopMonitoringSql;
    private readonly string _routeDestinationsSql;
    private readonly string _tripStopInfoSql;
    private readonly string _connectionRouteWithTimeSql;
    private readonly string _tripStopInfoByRouteSql;
    private readonly string _routeShapesSql;

    /// <summary>
    /// Used for debug traces of the built SQL, for listener start-up, and for errors from
    /// notification callbacks.
    /// </summary>
    private readonly ILogger<GTFSDataReadContext> _logger;

    /// <summary>
    /// Passes the registry, connection string, data source and context on to GTFSDataContext, then
    /// builds the schema-qualified SQL from the SchemaName that the base supplies.
    /// </summary>
    public GTFSDataReadContext(IDataContextRegistry dbContextRegistry, string connectionString, NpgsqlDataSource dataSource, ILoggerFactory loggerFactory, string context = "") : base(dbContextRegistry, connectionString, dataSource, loggerFactory, context)
    {
        // DISTINCT ON (vehicle_label) keeps one row per vehicle, and which row is kept depends on
        // the ORDER BY that the Do methods append.
        _vehiclePositionsSql = @"select DISTINCT ON (vehicle_label) * from " + SchemaName + ".vehicle_position_current";
        // Keeps one alert row per description_text. No ORDER BY is ever appended to this text, so
        // the database chooses which of the duplicate rows is returned.
        _serviceAlertsSql    = @"select DISTINCT ON (description_text) * from " + SchemaName + ".vehicle_detour_info";
        _shapeInfoSql        = @"select * from " + SchemaName + ".shape_info";
        // Calls a set-returning function. @trip_key and @vehicle_label must match the parameter
        // names that DoLoadShapeStopInfoAsync binds.
        _shapeStopInfoSql    = @"select * from " + SchemaName + ".load_shape_stop_info(@trip_key, @vehicle_label)";
        _stopMonitoringSql   = @"select * from " + SchemaName + ".load_stop_monitoring(@agency_id, @vehicle_label, @stop_id)";
        // Returns one row per stop_id and only the trip, stop id and stop name columns. The route
        // filter is appended per call.
        _routeDestinationsSql = @"select DISTINCT ON (stop_id) trip_id, stop_id, stop_name from " + SchemaName + ".route_destinations";
        _tripStopInfoSql     = @"select * from " + SchemaName + ".trip_stop_info";
        _connectionRouteWithTimeSql = @"select * from " + SchemaName + ".load_connection_routes_with_time(@stop_id, @route_id, @arrival_time)";
        // Left join, so a stop row whose trip_pk has no trip still appears, with a NULL direction.
        // DISTINCT ON (stop_id) gets its ordering from DoLoadTripStopInfoByTripIdsAsync.
        _tripStopInfoByRouteSql = $@"SELECT DISTINCT ON (stop_id) TS.*, TR.direction FROM {SchemaName}.trip_stop_info TS LEFT JOIN {SchemaName}.trip TR ON TS.trip_pk = TR.trip_pk";
        _routeShapesSql = @"SELECT * FROM " + SchemaName + ".route_shapes";

        // Creates the logger from the same factory that the base constructor receives.
        _logger = loggerFactory.CreateLogger<GTFSDataReadContext>();
    }

    #region Sync load methods
    /// <summary>
    /// Synchronous form. The connection is opened here and disposed when the method returns, after
    /// DoLoadVehiclePositions has read every row into the list.
    /// </summary>
    public IList<VehiclePosition> LoadVehiclePositions(string agencyId, string vehicleLabel, string tripId)
    {
        using var dbConnection = GetOpenDbConnection();

        return DoLoadVehiclePositions(dbConnection, agencyId, vehicleLabel, tripId);
    }

    /// <summary>
    /// Synchronous stop monitoring. Null agency, vehicle and stop values are still passed on and
    /// bound through ToDbValue; the rules and modifyStopName go to the mapper, and useTtsStopName
    /// swaps in the TTS stop name.
    /// </summary>
    public IList<StopMonitoringDto> LoadStopMonitoring(
        IDictionary<string, string> rules,
        string agencyId = null,
        string vehicleLabel = null,
        string stopId = null,
        bool modifyStopName = false,
        bool useTtsStopName = false
    )
    {
        using var dbConnection = GetOpenDbConnection();

        return DoLoadStopMonitoring(dbConnection, agencyId, vehicleLabel, stopId, rules, modifyStopName, useTtsStopName);
    }

    /// <summary>
    /// Opens a connection just for this call and returns the connections for the given route and
    /// stop around the given time.
    /// </summary>
    public IList<ConnectionRoute> LoadConnectionRoutes(string routeId, string stopId, TimeSpan arrivalTime)
    {
        using var dbConnection = GetOpenDbConnection();

        return DoLoadConnectionRoutes(dbConnection, routeId, stopId, arrivalTime);
    }

    /// <summary>
    /// Reads the trip_info rows whose trip_id is in tripIds, in whatever order the database returns
    /// them. Unknown ids are simply missing from the result.
    /// </summary>
    public IList<TripInfoExt> LoadTripInfo(IList<string> tripIds)
    {
        var tripInfos = new List<TripInfoExt>();

        using var dbConnection = GetOpenDbConnection();


        // The column list is spelled out, so the reader carries exactly these twenty columns for
        // UpdateFrom to read.
        var sqlStatement = new StringBuilder();
        sqlStatement.Append("SELECT ");
        sqlStatement.Append("     trip_id, ");
        sqlStatement.Append("     route_id, ");
        sqlStatement.Append("     trip_name, ");
        sqlStatement.Append("     bikes_allowed, ");
        sqlStatement.Append("     trip_headsign, ");
        sqlStatement.Append("     block_id, ");
        sqlStatement.Append("     agency_id, ");
        sqlStatement.Append("     route_short_name, ");
        sqlStatement.Append("     route_long_name, ");
        sqlStatement.Append("     route_color, ");
        sqlStatement.Append("     route_text_color, ");
        sqlStatement.Append("     route_description, ");
        sqlStatement.Append("     first_stop_sequence, ");
        sqlStatement.Append("     first_stop_id, ");
        sqlStatement.Append("     first_departure_time, ");
        sqlStatement.Append("     first_stop_stop_name, ");
        sqlStatement.Append("     last_stop_sequence, ");
        sqlStatement.Append("     last_stop_id, ");
        sqlStatement.Append("     last_arrival_time, ");
        sqlStatement.Append("     last_stop_stop_name ");
        sqlStatement.Append("  FROM ");
        sqlStatement.Append("     gtfs.trip_info ");
        // Matching with = ANY against one array parameter needs a single placeholder whatever the
        // number of ids.
        sqlStatement.Append("  WHERE trip_id = ANY(@trip_ids) ");

        using var command = dbConnection.CreateCommand();
        command.CommandText = sqlStatement.ToString();
        // tripIds must not be null, because ToArray is called on it. An empty list binds an empty
        // array, matches no rows and returns an empty list.
        command.Parameters.Add(new NpgsqlParameter("trip_ids", tripIds.ToArray()));
        using var reader = command.ExecuteReader();
        // Returns the empty list at once when there are no rows. The loop below would give the
        // same result.
        if (!reader.HasRows)
            return tripInfos;
        while (reader.Read())
        {
            var trip = new TripInfoExt();
            // A fresh TripInfoExt is filled from the current reader row before it is added.
            trip.UpdateFrom(reader);
            tripInfos.Add(trip);
        }

        return tripInfos;
    }

    /// <summary>
    /// Synchronous route destinations. A null routeId becomes an empty string further down, not an
    /// unfiltered query.
    /// </summary>
    public IList<RouteDestination> LoadRouteDestinations(string routeId, IDictionary<string, string> rules, bool modifyStopName = false)
    {

        using var dbConnection = GetOpenDbConnection();

        return DoLoadRouteDestinations(dbConnection, routeId, rules, modifyStopName);
    }

    /// <summary>
    /// Synchronous stop list for one trip, with stop names that can be rewritten through the rules.
    /// </summary>
    public IList<TripStopInfo> LoadTripStopInfo(string tripId, IDictionary<string, string> rules, bool modifyStopName = false)
    {

        using var dbConnection = GetOpenDbConnection();

        return DoLoadTripStopInfo(dbConnection, tripId, rules, modifyStopName);
    }
        #endregion
    #region Async load methods
    /// <summary>
    /// Every filter is optional. A null or empty value adds no condition, so calling with no
    /// arguments returns the newest position of every vehicle.
    /// </summary>
    public async Task<IList<VehiclePosition>> LoadVehiclePositionsAsync(string agencyId = null, string vehicleLabel = null, string tripId = null)
    {
        await using var dbConnection = await GetOpenDbConnectionAsync();

        return await DoLoadVehiclePositionsAsync(dbConnection, agencyId, vehicleLabel, tripId);
    }

    /// <summary>
    /// routeId, stopId, tripId, agencyId and routeType widen the match, because any one of them can
    /// match. cause and effect narrow it, because both must hold.
    /// </summary>
    public async Task<IList<ServiceAlert>> LoadServiceAlertsAsync(
        string routeId,
        string stopId,
        string tripId = null,
        string agencyId = null,
        string routeType = null,
        string cause = null,
        string effect = null)
    {
        await using var dbConnection = await GetOpenDbConnectionAsync();

        return await DoLoadServiceAlertsAsync(dbConnection, routeId, stopId, tripId, agencyId, routeType, cause, effect);
    }

    /// <summary>
    /// Returns List rather than IList, as it hands on the List built by DoLoadStopMonitoringAsync.
    /// </summary>
    public async Task<List<StopMonitoringDto>> LoadStopMonitoringAsync(
        IDictionary<string, string> rules,
        string agencyId = null,
        string vehicleLabel = null,
        string stopId = null,
        bool modifyStopName = false,
        bool useTtsStopName = false)
    {
        await using var dbConnection = await GetOpenDbConnectionAsync();

        return await DoLoadStopMonitoringAsync(dbConnection, agencyId, vehicleLabel, stopId, rules, modifyStopName, useTtsStopName);
    }

    public async Task<IList<ConnectionRoute>> LoadConnectionRoutesAsync(string routeId, string stopId, TimeSpan arrivalTime)
    {
        await using var dbConnection = await GetOpenDbConnectionAsync();

        return await DoLoadConnectionRoutesAsync(dbConnection, routeId, stopId, arrivalTime);
    }

    /// <summary>
    /// Reads at most limit rows from static_stop_monitoring, the soonest arrivals first, and
    /// converts each row with ToStaticDto.
    /// </summary>
    public async Task<IReadOnlyList<StopMonitoringDto>> LoadStaticStopMonitoringAsync(
        int limit,
        IDictionary<string, string> rules,
        bool modifyStopName = false)
    {
        await using var dbConnection = await GetOpenDbConnectionAsync();

        var result = new List<StopMonitoringDto>();

        // limit is an int, so only digits and a sign can reach the SQL text. For example, 20 gives
        // LIMIT 20, and stop_sequence breaks ties between rows with the same arrival time.
        var sql = $@"  SELECT *
  FROM gtfs.static_stop_monitoring
  ORDER BY nearest_arrival_time, stop_sequence
  LIMIT {limit};";

        await using var command = dbConnection.CreateCommand();
        command.CommandText = sql;

        await using var reader = await command.ExecuteReaderAsync();

        // With no rows the empty list is returned before any row conversion runs.
        if (!reader.HasRows)
            return result;

        while (await reader.ReadAsync())
        {
            // The rules and modifyStopName go with each row into ToStaticDto, which returns the
            // finished DTO.
            var stopMonitoring = reader.ToStaticDto(
                rules, modifyStopName);

            result.Add(stopMonitoring);
        }

        return result;
    }

    /// <summary>
    /// Lists each vehicle whose current trip also appears in gtfs.new_shape, taken from the output
    /// of load_stop_monitoring() with no arguments.
    /// </summary>
    public async Task<IList<string>> LoadDetourVehiclesAsync()
    {
        await using var dbConnection = await GetOpenDbConnectionAsync();
        await using var command = dbConnection.CreateCommand();

        // DISTINCT gives each vehicle label only once, even when it runs several matching trips.
        command.CommandText = @"  select distinct vehicle_label from gtfs.load_stop_monitoring()
  where trip_id in (select distinct trip_id from gtfs.new_shape);";
        // In ADO.NET a timeout of 0 means no limit, so this command waits as long as the function
        // and subquery take.
        command.CommandTimeout = 0;
        await using var reader = await command.ExecuteReaderAsync();

        var result = new List<string>();
        if (!reader.HasRows)
            return result;

        while (await reader.ReadAsync())
        {
            // Reads the column by name. A NULL vehicle_label cannot be read as a string here.
            var vehicleLabel = reader.GetString("vehicle_label");

            result.Add(vehicleLabel);
        }

        return result;
    }

    /// <summary>
    /// Sends both statements in one command. Clearing ndov_line_planning_number on every route
    /// first means the procedure rebuilds all line matches rather than keeping earlier ones.
    /// </summary>
    public async Task RunMatchNdovLines()
    {
        //clear the stored line references and run the associated SP to re-match ndov/gtfs lines
        await Database.ExecuteSqlInterpolatedAsync(
            @$" UPDATE gtfs.route set ndov_line_planning_number = null; 
 CALL gtfs.match_ndov_lines();");
    }

    /// <summary>
    /// Runs the stop-matching procedure through the Entity Framework Database facade. Nothing is
    /// passed to it and nothing is read back.
    /// </summary>
    public async Task RunMatchNdovStops()
    {
        //run the stored procedure to re-match ndov/gtfs stops
        await Database.ExecuteSqlInterpolatedAsync(
            @$"CALL gtfs.match_ndov_stops();");
    }

    /// <summary>Fetch the full ndov→gtfs stop lookup table.</summary>
    public async Task<IDictionary<string, string>> LoadNdovStopLookupAsync()
    {
        // Uses the base context's Npgsql-typed connection, and NpgsqlCommand is built on it
        // directly.
        await using var dbConnection = await GetOpenNpgsqlConnectionAsync();

        var result = new Dictionary<string, string>();
        await using var command = new NpgsqlCommand("SELECT ndov_user_stop_code, gtfs_stop_id FROM gtfs.ndov_stop_lookup", dbConnection);
        await using var reader = await command.ExecuteReaderAsync();
        if (!reader.HasRows)
            return result;

        // Index assignment means that if ndov_user_stop_code occurs more than once, the last row
        // read wins instead of an exception being thrown.
        while (await reader.ReadAsync())
            result[reader.GetString(0)] = reader.GetString(1);

        return result;
    }

    /// <summary>
    /// Loads the full reverse stop lookup.
    /// Key = gtfs_stop_id, value = ndov_user_stop_codes[].
    /// </summary>
    public async Task<Dictionary<string, IList<string>>> LoadNdovStopReverseLookupAsync()
    {
        // Keyed by gtfs_stop_id. The value is the list of NDOV stop codes mapped to that stop.
        await using var dbConnection = await GetOpenNpgsqlConnectionAsync();
        var result = new Dictionary<string, IList<string>>();

        await using var command = new NpgsqlCommand("SELECT gtfs_stop_id, ndov_user_stop_codes FROM gtfs.gtfs_stop_lookup", dbConnection);
        await using var reader = await command.ExecuteReaderAsync();
        // No HasRows check is needed, because with no rows the loop never runs. The array column
        // has to hold a non-NULL text array, since its value is cast straight to string[]; the
        // cast result is turned into a list.
        while (await reader.ReadAsync())
            result[reader.GetString(0)] = ((string[])reader.GetValue(1)).ToList();

        return result;
    }

    /// <summary>Fetch the ndov line → GTFS route IDs lookup.</summary>
    public async Task<Dictionary<string, IList<string>>> LoadNdovRouteLookupAsync()
    {
        // Keyed by line planning number. Each value lists the route ids of that line, taken from
        // the array column.
        await using var dbConnection = await GetOpenNpgsqlConnectionAsync();

        var result = new Dictionary<string, IList<string>>();
        await using var command = new NpgsqlCommand("SELECT ndov_line_planning_number, route_ids FROM gtfs.line_to_route_lookup", dbConnection);
        await using var reader = await command.ExecuteReaderAsync();
        // A repeated line number overwrites the earlier entry, and NULL arrays cannot pass the
        // string[] cast.
        while (await reader.ReadAsync())
            result[reader.GetString(0)] = ((string[])reader.GetValue(1)).ToList();

        return result;
    }

    /// <summary>
    /// Loads the reverse route lookup from the gtfs.route_to_line_lookup database table.
    /// Key = route_id, value = ndov_line_planning_number of matching lines.
    /// </summary>
    public async Task<IDictionary<string, string>> LoadNdovRouteReverseLookupAsync()
    {
        // One planning number per route_id. If route_id repeats, the last row read wins.
        await using var dbConnection = await GetOpenNpgsqlConnectionAsync();
        var result = new Dictionary<string, string>();

        await using var command = new NpgsqlCommand("SELECT route_id, ndov_line_planning_number FROM gtfs.route_to_line_lookup", dbConnection);
        await using var reader = await command.ExecuteReaderAsync();
        if (!reader.HasRows)
            return result;

        while (await reader.ReadAsync())
            result[reader.GetString(0)] = reader.GetString(1);

        return result;
    }

    /// <summary>
    /// Calls gtfs.active_route_ids_for_line to get the route IDs for the given line planning number.
    /// </summary>
    public async Task<IList<string>> GetActiveRouteIdsForLineAsync(string linePlanningNumber)
    {
        // The planning number is bound as a parameter of the set-returning function. An unknown
        // number gives an empty list.
        await using var dbConnection = await GetOpenNpgsqlConnectionAsync();

        var result = new List<string>();
        await using var command = new NpgsqlCommand(
            "SELECT route_id FROM gtfs.active_route_ids_for_line(@line_planning_number)", dbConnection);
        command.Parameters.Add(new NpgsqlParameter("line_planning_number", linePlanningNumber));
        await using var reader = await command.ExecuteReaderAsync();
        if (!reader.HasRows)
            return result;

        while (await reader.ReadAsync())
            result.Add(reader.GetString(0));

        return result;
    }

    /// <summary>
    /// Asynchronous twin of LoadRouteDestinations, with the same handling of a null routeId.
    /// </summary>
    public async Task<IList<RouteDestination>> LoadRouteDestinationsAsync(string routeId, IDictionary<string, string> rules, bool modifyStopName = false)
    {

        await using var dbConnection = await GetOpenDbConnectionAsync();

        return await DoLoadRouteDestinationsAsync(dbConnection, routeId, rules, modifyStopName);
    }

    /// <summary>
    /// Asynchronous twin of LoadTripStopInfo. A null tripId is queried as an empty string.
    /// </summary>
    public async Task<IList<TripStopInfo>> LoadTripStopInfoAsync(string tripId, IDictionary<string, string> rules, bool modifyStopName = false)
    {

        await using var dbConnection = await GetOpenDbConnectionAsync();

        return await DoLoadTripStopInfoAsync(dbConnection, tripId, rules, modifyStopName);
    }

    /// <summary>
    /// Takes a set of trip ids and returns one RouteStop per stop across all of them, each with its
    /// trip's direction.
    /// </summary>
    public async Task<IList<RouteStop>> LoadTripStopInfoByRouteAsync(string[] tripIds, IDictionary<string, string> rules, bool modifyStopName = false)
    {

        await using var dbConnection = await GetOpenDbConnectionAsync();

        return await DoLoadTripStopInfoByTripIdsAsync(dbConnection, tripIds, rules, modifyStopName);
    }

    /// <summary>
    /// Either filter can be null or empty, and it then adds no condition. With both left out, every
    /// route shape in the view is loaded.
    /// </summary>
    public async Task<IList<RouteShape>> LoadRouteShapesAsync(IList<string> routeIds = null, IList<string> tripIds = null)
    {
        await using var dbConnection = await GetOpenDbConnectionAsync();

        return await DoLoadRouteShapesAsync(dbConnection, routeIds, tripIds);
    }

    /// <summary>
    /// Returns the shape points of the trip with this trip_pk, ordered by sequence.
    /// </summary>
    public async Task<IList<ShapeJourneyStopShape>> LoadShapeInfoAsync(long tripKey)
    {
        await using var dbConnection = await GetOpenDbConnectionAsync();

        return await DoLoadShapeInfoAsync(dbConnection, tripKey);
    }

    /// <summary>
    /// Passes the trip key and vehicle label to load_shape_stop_info. The rules and modifyStopName
    /// shape the stop names in the mapper.
    /// </summary>
    public async Task<IList<ShapeJourneyStopStop>> LoadStopInfoAsync(long tripKey, string vehicleLabel, IDictionary<string, string> rules, bool modifyStopName = false)
    {
        await using var dbConnection = await GetOpenDbConnectionAsync();

        return await DoLoadShapeStopInfoAsync(dbConnection, tripKey, vehicleLabel, rules, modifyStopName);
    }

    /// <summary>
    /// Subscribes to PostgreSQL NOTIFY messages on the <c>realtime_import_finished</c> channel and invokes
    /// <paramref name="refresh"/> whenever the GTFS-Real-Time import completes.
    /// Keeps listening until cancellation is requested.
    /// </summary>
    public async Task RealtimeImportFinishedAsync(Func<Task> refresh, CancellationToken cancellationToken)
    {
        // This task only ends when ListenAsync stops, so callers usually start it and keep it
        // running in the background.
        await ListenAsync("realtime_import_finished", refresh, cancellationToken);
    }

    /// <summary>
    /// Subscribes to PostgreSQL NOTIFY messages on the <c>ndov_stop_mapping_changed</c> channel and invokes
    /// <paramref name="refresh"/> whenever the NDOV stop mapping changes.
    /// </summary>
    public async Task NdovStopMappingChangedAsync(Func<Task> refresh, CancellationToken cancellationToken)
    {
        // Same listener mechanism as the other channels, but on the stop-mapping channel.
        await ListenAsync("ndov_stop_mapping_changed", refresh, cancellationToken);
    }

    /// <summary>
    /// Subscribes to PostgreSQL NOTIFY messages on the <c>route_line_planning_number_changed</c> channel and invokes
    /// <paramref name="refresh"/> whenever a route's NDOV line planning number changes.
    /// </summary>
    public async Task RouteLinePlanningNumberChangedAsync(Func<Task> refresh, CancellationToken cancellationToken)
    {
        // Same listener mechanism as the other channels, but on the line-planning-number channel.
        await ListenAsync("route_line_planning_number_changed", refresh, cancellationToken);
    }

    /// <summary>
    /// Holds one connection for the life of the listener. When the method exits, the await using
    /// disposes it, and this ends the LISTEN.
    /// </summary>
    private async Task ListenAsync(string channel, Func<Task> refresh, CancellationToken cancellationToken)
    {
        await using var connection = await GetOpenNpgsqlConnectionAsync();

        // The handler is attached before LISTEN runs, so no notification can arrive without one.
        // The task is discarded rather than awaited, so a slow refresh does not hold up the event,
        // and refreshes can overlap when notifications come close together.
        connection.Notification += (_, args) => _ = SafeRefreshAsync(channel, args.Payload, refresh);

        // The channel name goes into the SQL text as an identifier, since LISTEN takes no
        // parameters. The three callers pass fixed names only.
        await using (var cmd = new NpgsqlCommand($"LISTEN {channel};", connection))
        {
            // The LISTEN command is disposed straight away, but the subscription stays on the
            // connection, which remains open.
            await cmd.ExecuteNonQueryAsync(cancellationToken);
        }

        _logger.LogInformation("GTFSDataReadContext.ListenAsync - listening on [{channel}]", channel);

        // WaitAsync returns after a notification has been delivered, and the delivery raises the
        // Notification event. The token is checked again before each wait, and it is also passed
        // to WaitAsync so that a pending wait can end.
        while (!cancellationToken.IsCancellationRequested)
            await connection.WaitAsync(cancellationToken);
    }

    /// <summary>
    /// Wraps a single callback run. Because it is fired and forgotten, any failure has to be caught
    /// here or it would surface only as an unobserved task exception.
    /// </summary>
    private async Task SafeRefreshAsync(string channel, string payload, Func<Task> refresh)
    {
        try
        {
            _logger.LogDebug("GTFSDataReadContext.SafeRefreshAsync - [{channel}] received [{payload}]", channel, payload);
            await refresh();
        }
        catch (Exception e)
        {
            // Logs the failure and swallows it, so the listener keeps running and the next
            // notification triggers refresh again.
            _logger.LogError(e, "GTFSDataReadContext.SafeRefreshAsync - refresh for [{channel}] failed -> [{errorMessage}]", channel, e.Message);
        }
    }

    #endregion

    #region Do load methods
    /// <summary>
    /// Builds the filtered query on the DISTINCT ON prefix and maps each row with
    /// VehiclePositionMapper.
    /// </summary>
    private IList<VehiclePosition> DoLoadVehiclePositions(DbConnection dbConnection, string agencyId, string vehicleLabel, string tripId)
    {
        var result = new List<VehiclePosition>();

        var sql = new StringBuilder();
        var parameters = new List<NpgsqlParameter>();

        // where 1 = 1 lets every optional filter begin with and, whichever of the filters are
        // present.
        sql.AppendLine($"{_vehiclePositionsSql} where 1 = 1 ");

        // An empty string counts the same as null and adds no filter.
        if (!string.IsNullOrEmpty(agencyId))
        {
            sql.AppendLine("and agency_id     = @agency_id ");
            parameters.Add(new NpgsqlParameter("agency_id", agencyId));
        }
        if (!string.IsNullOrEmpty(vehicleLabel))
        {
            sql.AppendLine("and vehicle_label = @vehicle_label ");
            parameters.Add(new NpgsqlParameter("vehicle_label", vehicleLabel));
        }
        if (!string.IsNullOrEmpty(tripId))
        {
            sql.AppendLine("and trip_id       = @trip_id ");
            parameters.Add(new NpgsqlParameter("trip_id", tripId));
        }
        // DISTINCT ON needs vehicle_label to lead the ORDER BY. Sorting vehicle_timestamp
        // descending makes the kept row the newest one: for one vehicle with timestamps 10:00 and
        // 10:05, only the 10:05 row is returned.
        sql.AppendLine("ORDER BY vehicle_label, vehicle_timestamp DESC");


        using var command = dbConnection.CreateCommand();

        command.CommandText = sql.ToString();
        command.Parameters.AddRange(parameters.ToArray());
        using var reader = command.ExecuteReader();

        if (!reader.HasRows)
            return result;

        // The mapper is built once from the reader, before the first Read, and is then reused for
        // every row.
        var mapper = new VehiclePositionMapper(reader);
        while (reader.Read())
        {
            var vehiclePosition = mapper.Map(reader);
            result.Add(vehiclePosition);
        }

        return result;
    }

    /// <summary>
    /// Asynchronous copy of DoLoadVehiclePositions. Its query text and parameters must stay
    /// identical to the sync version.
    /// </summary>
    private async Task<IList<VehiclePosition>> DoLoadVehiclePositionsAsync(DbConnection dbConnection, string agencyId, string vehicleLabel, string tripId)
    {
        var result = new List<VehiclePosition>();

        var sql = new StringBuilder();
        var parameters = new List<NpgsqlParameter>();

        sql.AppendLine($"{_vehiclePositionsSql} where 1 = 1 ");

        if (!string.IsNullOrEmpty(agencyId))
        {
            sql.AppendLine("and agency_id     = @agency_id ");
            parameters.Add(new NpgsqlParameter("agency_id", agencyId));
        }
        if (!string.IsNullOrEmpty(vehicleLabel))
        {
            sql.AppendLine("and vehicle_label = @vehicle_label ");
            parameters.Add(new NpgsqlParameter("vehicle_label", vehicleLabel));
        }
        if (!string.IsNullOrEmpty(tripId))
        {
            sql.AppendLine("and trip_id       = @trip_id ");
            parameters.Add(new NpgsqlParameter("trip_id", tripId));
        }
        sql.AppendLine("ORDER BY vehicle_label, vehicle_timestamp DESC");

        await using var command = dbConnection.CreateCommand();

        command.CommandText = sql.ToString();
        command.Parameters.AddRange(parameters.ToArray());
        await using var reader = await command.ExecuteReaderAsync();

        if (!reader.HasRows)
            return result;

        var mapper = new VehiclePositionMapper(reader);
        while (await reader.ReadAsync())
        {
            var vehiclePosition = mapper.Map(reader);
            result.Add(vehiclePosition);
        }

        return result;
    }

    /// <summary>
    /// Combines the OR group of scope filters with the AND filters for cause and effect into a
    /// single WHERE clause.
    /// </summary>
    private async Task<IList<ServiceAlert>> DoLoadServiceAlertsAsync(
        DbConnection dbConnection,
        string routeId,
        string stopId,
        string tripId,
        string agencyId,
        string routeType,
        string cause,
        string effect)
    {
        var result = new List<ServiceAlert>();

        var sql = new StringBuilder();
        var parameters = new List<NpgsqlParameter>();
        // Each scope filter is collected first as an or fragment, without the SELECT, so that it
        // can be checked whether any were given.
        if (!string.IsNullOrEmpty(routeId))
        {
            sql.AppendLine("or route_id   = @route_id ");
            parameters.Add(new NpgsqlParameter("route_id", routeId));
        }
        if (!string.IsNullOrEmpty(stopId))
        {
            sql.AppendLine("or stop_id    = @stop_id ");
            parameters.Add(new NpgsqlParameter("stop_id", stopId));
        }
        if (!string.IsNullOrEmpty(tripId))
        {
            sql.AppendLine("or trip_id    = @trip_id ");
            parameters.Add(new NpgsqlParameter("trip_id", tripId));
        }
        if (!string.IsNullOrEmpty(agencyId))
        {
            sql.AppendLine("or agency_id  = @agency_id ");
            parameters.Add(new NpgsqlParameter("agency_id", agencyId));
        }
        if (!string.IsNullOrEmpty(routeType))
        {
            // route_type is cast to text so that it can be compared with the string the caller
            // passes.
            sql.AppendLine("or route_type::text = @route_type ");
            parameters.Add(new NpgsqlParameter("route_type", routeType));
        }

        // The fragments are kept and the builder is cleared, so the prefix can be written in front
        // of them.
        var orConditions = sql.ToString();
        sql.Clear();
        sql.AppendLine(_serviceAlertsSql);


        if (!string.IsNullOrEmpty(orConditions))
        {
            // 1 != 1 is never true, so it adds nothing to the OR chain and only gives the first or
            // something to follow. With routeId R1 and stopId S1 this becomes where (1 != 1 or
            // route_id = @route_id or stop_id = @stop_id).
            sql.AppendLine($"where (1 != 1 {orConditions}) ");
        }
        else
        {
            // With no scope filter given, every alert passes this part and only cause and effect
            // can narrow the result.
            sql.AppendLine("where (1 = 1) ");
        }

        if (!string.IsNullOrEmpty(cause))
        {
            // cause and effect are ANDed outside the parentheses, so they apply to every alert the
            // OR group matched. For example, routeId R1 with cause STRIKE needs both to hold.
            sql.AppendLine("and cause::text  = @cause ");
            parameters.Add(new NpgsqlParameter("cause", cause));
        }
        if (!string.IsNullOrEmpty(effect))
        {
            sql.AppendLine("and effect::text = @effect ");
            parameters.Add(new NpgsqlParameter("effect", effect));
        }

        await using var command = dbConnection.CreateCommand();

        command.CommandText = sql.ToString();
        command.Parameters.AddRange(parameters.ToArray());
        // The parameter list holds exactly the placeholders that were appended to the text, since
        // both are added together in each branch.
        await using var reader = await command.ExecuteReaderAsync();

        if (!reader.HasRows)
            return result;

        while (await reader.ReadAsync())
        {
            var serviceAlert = new ServiceAlert();
            // A fresh ServiceAlert is filled from the current row.
            serviceAlert.UpdateFrom(reader);
            result.Add(serviceAlert);
        }

        return result;
    }

    /// <summary>
    /// The results are ordered by the expected departure and fall back to the aimed departure when
    /// none is expected.
    /// </summary>
    private async Task<IList<ConnectionRoute>> DoLoadConnectionRoutesAsync(DbConnection dbConnection, string routeId, string stopId, TimeSpan arrivalTime)
    {
        var result = new List<ConnectionRoute>();

        await using var command = dbConnection.CreateCommand();
        // The function arguments are bound by name, so the order in which the parameters are added
        // does not matter.
        command.CommandText = _connectionRouteWithTimeSql + " ORDER BY COALESCE(expected_departure_time, aimed_departure_time)";
        command.Parameters.Add(new NpgsqlParameter("route_id", routeId));
        // The arrival time is sent as text in TimeSpan's default format, so 8 h 15 min becomes
        // "08:15:00" and a span of a day or more gets a day prefix such as "1.02:00:00".
        command.Parameters.Add(new NpgsqlParameter("arrival_time", arrivalTime.ToString()));
        command.Parameters.Add(new NpgsqlParameter("stop_id", stopId));

        await using var reader = await command.ExecuteReaderAsync();

        if (!reader.HasRows)
            return result;

        // The mapper is built from the reader once and reused for every row.
        var mapper = new ConnectionRouteMapper(reader);
        while (await reader.ReadAsync())
        {
            var connectionRoute = mapper.Map(reader);

            result.Add(connectionRoute);
        }

        return result;
    }

    /// <summary>
    /// Synchronous copy of DoLoadConnectionRoutesAsync. Its SQL and parameters must stay the same
    /// as the async version.
    /// </summary>
    private IList<ConnectionRoute> DoLoadConnectionRoutes(DbConnection dbConnection, string routeId, string stopId, TimeSpan arrivalTime)
    {
        var result = new List<ConnectionRoute>();

        using var command = dbConnection.CreateCommand();
        command.CommandText = _connectionRouteWithTimeSql + " ORDER BY COALESCE(expected_departure_time, aimed_departure_time)";
        command.Parameters.Add(new NpgsqlParameter("route_id", routeId));
        command.Parameters.Add(new NpgsqlParameter("arrival_time", arrivalTime.ToString()));
        command.Parameters.Add(new NpgsqlParameter("stop_id", stopId));

        using var reader = command.ExecuteReader();

        if (!reader.HasRows)
            return result;

        var mapper = new ConnectionRouteMapper(reader);
        while (reader.Read())
        {
            var connectionRoute = mapper.Map(reader);

            result.Add(connectionRoute);
        }

        return result;
    }

    /// <summary>
    /// Filters shape_info by trip_pk and sorts by sequence, so the points come back in drawing
    /// order.
    /// </summary>
    private async Task<IList<ShapeJourneyStopShape>> DoLoadShapeInfoAsync(DbConnection dbConnection, long tripKey)
    {
        var result = new List<ShapeJourneyStopShape>();

        var sql = new StringBuilder();
        sql.AppendLine(_shapeInfoSql);
        // tripKey is a long, so only its digits go into the text. Trip key 42 gives where trip_pk
        // = 42.
        sql.AppendLine($"where trip_pk = {tripKey} ");
        sql.AppendLine("order by sequence");

        await using var command = dbConnection.CreateCommand();

        command.CommandText = sql.ToString();
        await using var reader = await command.ExecuteReaderAsync();

        if (!reader.HasRows)
            return result;

        var mapper = new ShapeJourneyStopShapeMapper(reader);
        while (await reader.ReadAsync())
        {
            var shapeJourneyStopShape = mapper.Map(reader);
            result.Add(shapeJourneyStopShape);
        }

        return result;
    }

    private async Task<IList<ShapeJourneyStopStop>> DoLoadShapeStopInfoAsync(DbConnection dbConnection, long tripKey, string vehicleLabel, IDictionary<string, string> rules, bool modifyStopName = false)
    {
        var result = new List<ShapeJourneyStopStop>();

        await using var command = dbConnection.CreateCommand();

        command.CommandText = _shapeStopInfoSql;
        command.Parameters.Add(new NpgsqlParameter("trip_key", tripKey));
        // The vehicle label goes through ToDbValue before it is bound. Unlike the other loaders it
        // calls ToDbValue directly on the string.
        command.Parameters.Add(new NpgsqlParameter("vehicle_label", vehicleLabel.ToDbValue()));

        await using var reader = await command.ExecuteReaderAsync();

        if (!reader.HasRows)
            return result;

        // This mapper also gets the name rules and the modifyStopName flag, so the stop names come
        // out already adjusted.
        var mapper = new ShapeJourneyStopStopMapper(reader, rules, modifyStopName);
        while (await reader.ReadAsync())
        {
            var shapeJourneyStopStop = mapper.Map(reader);
            result.Add(shapeJourneyStopStop);
        }

        return result;
    }

    /// <summary>
    /// All three filters go to load_stop_monitoring even when they are null. Each is converted
    /// through ToDbValue, and the function handles what is missing.
    /// </summary>
    private IList<StopMonitoringDto> DoLoadStopMonitoring(
        DbConnection dbConnection,
        string agencyId,
        string vehicleLabel,
        string stopId,
        IDictionary<string, string> rules,
        bool modifyStopName = false,
        bool useTtsStopName = false)
    {
        var result = new List<StopMonitoringDto>();

        using var command = dbConnection.CreateCommand();

        command.CommandText = _stopMonitoringSql;
        command.Parameters.Add(new NpgsqlParameter("agency_id", agencyId.ToDbValue()));
        command.Parameters.Add(new NpgsqlParameter("vehicle_label", vehicleLabel.ToDbValue()));
        command.Parameters.Add(new NpgsqlParameter("stop_id", stopId.ToDbValue()));

        using var reader = command.ExecuteReader();

        if (!reader.HasRows)
            return result;

        // The rules and modifyStopName are applied inside the mapper. The TTS swap below runs
        // afterwards, on the mapped DTO.
        var mapper = new StopMonitoringDtoMapper(reader, rules, modifyStopName);

        while (reader.Read())
        {
            var stopMonitoringDto = mapper.Map(reader);

            // The TTS name replaces StopName only when it is present. A row with an empty
            // TtsStopName keeps its regular name even when useTtsStopName is true.
            if (useTtsStopName && !string.IsNullOrEmpty(stopMonitoringDto.TtsStopName))
            {
                stopMonitoringDto.StopName = stopMonitoringDto.TtsStopName;
            }


            result.Add(stopMonitoringDto);
        }

        return result;
    }

    /// <summary>
    /// Asynchronous copy of DoLoadStopMonitoring, with the same parameters and the same TTS
    /// stop-name swap.
    /// </summary>
    private async Task<List<StopMonitoringDto>> DoLoadStopMonitoringAsync(DbConnection dbConnection, string agencyId, string vehicleLabel, string stopId, IDictionary<string, string> rules, bool modifyStopName = false, bool useTtsStopName = false)
    {
        var result = new List<StopMonitoringDto>();

        await using var command = dbConnection.CreateCommand();

        command.CommandText = _stopMonitoringSql;
        command.Parameters.Add(new NpgsqlParameter("agency_id", agencyId.ToDbValue()));
        command.Parameters.Add(new NpgsqlParameter("vehicle_label", vehicleLabel.ToDbValue()));
        command.Parameters.Add(new NpgsqlParameter("stop_id", stopId.ToDbValue()));

        await using var reader = await command.ExecuteReaderAsync();

        if (!reader.HasRows)
            return result;

        var mapper = new StopMonitoringDtoMapper(reader, rules, modifyStopName);

        while (await reader.ReadAsync())
        {
            var stopMonitoringDto = mapper.Map(reader);

            if (useTtsStopName && !string.IsNullOrEmpty(stopMonitoringDto.TtsStopName))
            {
                stopMonitoringDto.StopName = stopMonitoringDto.TtsStopName;
            }


            result.Add(stopMonitoringDto);
        }

        return result;
    }

    /// <summary>
    /// Filters route_destinations by route and fills a RouteDestination from each row.
    /// </summary>
    private IList<RouteDestination> DoLoadRouteDestinations(DbConnection dbConnection, string routeId, IDictionary<string, string> rules, bool modifyStopName = false)
    {
        var result = new List<RouteDestination>();

        var sql = new StringBuilder();

        sql.AppendLine(_routeDestinationsSql);
        // The WHERE is appended after the DISTINCT ON prefix. With no ORDER BY, the database
        // chooses the trip_id kept for each stop.
        sql.AppendLine("where route_id = @route_id");

        using var command = dbConnection.CreateCommand();

        command.CommandText = sql.ToString();
        // A null routeId is bound as an empty string, so the query still runs and returns only
        // rows whose route_id is empty.
        command.Parameters.Add(new NpgsqlParameter("route_id", routeId ?? string.Empty));

        using var reader = command.ExecuteReader();

        // Logs only the SQL text, after the query has run. The bound route value is not part of
        // the message.
        _logger.LogDebug("DoLoadRouteDestinations run sql: [{sql}]", sql.ToString());

        if (!reader.HasRows)
            return result;

        while (reader.Read())
        {
            var destination = new RouteDestination();
            destination.UpdateFrom(reader, rules, modifyStopName);

            result.Add(destination);
        }

        return result;
    }


    /// <summary>
    /// Asynchronous copy of DoLoadRouteDestinations, without the debug log.
    /// </summary>
    private async Task<IList<RouteDestination>> DoLoadRouteDestinationsAsync(DbConnection dbConnection, string routeId, IDictionary<string, string> rules, bool modifyStopName = false)
    {
        var result = new List<RouteDestination>();

        var sql = new StringBuilder();

        sql.AppendLine(_routeDestinationsSql);
        sql.AppendLine("where route_id = @route_id");

        await using var command = dbConnection.CreateCommand();

        command.CommandText = sql.ToString();
        command.Parameters.Add(new NpgsqlParameter("route_id", routeId ?? string.Empty));

        await using var reader = await command.ExecuteReaderAsync();

        if (!reader.HasRows)
            return result;

        while (await reader.ReadAsync())
        {
            var destination = new RouteDestination();
            destination.UpdateFrom(reader, rules, modifyStopName);

            result.Add(destination);
        }

        return result;
    }

    /// <summary>
    /// Loads every trip_stop_info row for one trip and fills a TripStopInfo from each row, with
    /// names adjusted by the rules.
    /// </summary>
    private IList<TripStopInfo> DoLoadTripStopInfo(DbConnection dbConnection, string tripId, IDictionary<string, string> rules, bool modifyStopName = false)
    {
        var result = new List<TripStopInfo>();

        var sql = new StringBuilder();

        sql.AppendLine(_tripStopInfoSql);
        sql.AppendLine("where trip_id = @trip_id");

        using var command = dbConnection.CreateCommand();

        command.CommandText = sql.ToString();
        // A null tripId is bound as an empty string, not left unfiltered.
        command.Parameters.Add(new NpgsqlParameter("trip_id", tripId ?? string.Empty));

        using var reader = command.ExecuteReader();

        // Only the SQL text is logged, not the trip id.
        _logger.LogDebug("DoLoadTripStopInfo run sql: [{sql}]", sql.ToString());

        if (!reader.HasRows)
            return result;

        while (reader.Read())
        {
            var tripStopInfo = new TripStopInfo();
            tripStopInfo.UpdateFrom(reader, rules, modifyStopName);

            result.Add(tripStopInfo);
        }

        return result;
    }

    /// <summary>
    /// Asynchronous copy of DoLoadTripStopInfo, without the debug log.
    /// </summary>
    private async Task<IList<TripStopInfo>> DoLoadTripStopInfoAsync(DbConnection dbConnection, string tripId, IDictionary<string, string> rules, bool modifyStopName = false)
    {
        var result = new List<TripStopInfo>();

        var sql = new StringBuilder();

        sql.AppendLine(_tripStopInfoSql);
        sql.AppendLine("where trip_id = @trip_id");

        await using var command = dbConnection.CreateCommand();

        command.CommandText = sql.ToString();
        command.Parameters.Add(new NpgsqlParameter("trip_id", tripId ?? string.Empty));

        await using var reader = await command.ExecuteReaderAsync();

        if (!reader.HasRows)
            return result;

        while (await reader.ReadAsync())
        {
            var tripStopInfo = new TripStopInfo();
            tripStopInfo.UpdateFrom(reader, rules, modifyStopName);

            result.Add(tripStopInfo);
        }

        return result;
    }

    /// <summary>
    /// Merges the stops of several trips into one list with one entry per stop_id.
    /// </summary>
    private async Task<IList<RouteStop>> DoLoadTripStopInfoByTripIdsAsync(DbConnection dbConnection, string[] tripIds, IDictionary<string, string> rules, bool modifyStopName = false)
    {
        var result = new List<RouteStop>();

        var sql = new StringBuilder();

        sql.AppendLine(_tripStopInfoByRouteSql);
        // The array is matched with = ANY, so any number of trip ids uses a single parameter.
        sql.AppendLine("WHERE trip_id = ANY(@tripIds)");
        // For each stop_id, DISTINCT ON keeps the row that comes first in this order, which is the
        // one with the lowest stop_sequence. A stop at sequence 3 on trip A and sequence 7 on trip
        // B comes back once, as sequence 3.
        sql.AppendLine("ORDER BY stop_id, stop_sequence ASC");

        await using var command = dbConnection.CreateCommand();

        command.CommandText = sql.ToString();

        // The parameter is built through the generic command API, and its value is the string
        // array itself.
        var tripIdParameter = command.CreateParameter();
        tripIdParameter.ParameterName = "tripIds";
        tripIdParameter.Value = tripIds;
        tripIdParameter.DbType = DbType.Object;
        command.Parameters.Add(tripIdParameter);

        await using var reader = await command.ExecuteReaderAsync();

        if (!reader.HasRows)
            return result;

        while (await reader.ReadAsync())
        {
            var routeStop = new RouteStop();
            routeStop.UpdateFrom(reader, rules, modifyStopName);

            result.Add(routeStop);
        }

        return result;
    }

    /// <summary>
    /// Groups point rows into one RouteShape for each pair of route and shape. The first row of a
    /// group supplies the route and trip details, and later rows of that trip add only points.
    /// </summary>
    private async Task<IList<RouteShape>> DoLoadRouteShapesAsync(DbConnection dbConnection, IList<string> routeIds = null, IList<string> tripIds = null)
    {
        // Groups the rows by route and shape. Each key maps to the RouteShape being filled for it.
        var lookup = new Dictionary<string, RouteShape>();

        var sql = new StringBuilder();

        sql.AppendLine(_routeShapesSql);
        // 1 = 1 lets the optional filters be appended with AND.
        sql.AppendLine("WHERE 1 = 1");

        // One array is checked against route_id, short_name and shortcut, so a caller can pass any
        // of these identifiers. The placeholder appears three times but is bound only once.
        if (routeIds?.Any() == true)
            sql.AppendLine("AND (route_id = ANY(@routeIds) OR short_name = ANY(@routeIds) OR shortcut = ANY(@routeIds))");

        if (tripIds?.Any() == true)
            sql.AppendLine("AND trip_id = ANY(@tripIds)");

        // Sorting by route, then trip, then shape, then sequence makes the first trip for each
        // (route, shape) deliver all its points in order before the next trip's rows arrive.
        sql.AppendLine("ORDER BY route_id, trip_id, shape_id, sequence");

        await using var command = dbConnection.CreateCommand();
        command.CommandText = sql.ToString();

        // Parameters are added under the same conditions as their SQL fragments, so the text and
        // the parameters always agree.
        if (routeIds?.Any() == true)
        {
            var routeIdsParameter = command.CreateParameter();
            routeIdsParameter.ParameterName = "routeIds";
            routeIdsParameter.Value = routeIds.ToArray();
            command.Parameters.Add(routeIdsParameter);
        }

        if (tripIds?.Any() == true)
        {
            var tripIdsParameter = command.CreateParameter();
            tripIdsParameter.ParameterName = "tripIds";
            tripIdsParameter.Value = tripIds.ToArray();
            command.Parameters.Add(tripIdsParameter);
        }

        await using var reader = await command.ExecuteReaderAsync();

        // No HasRows check is needed, because with no rows the loop never runs and the result is
        // an empty list.
        while (await reader.ReadAsync())
        {
            var routeId = reader.GetString(reader.GetOrdinal("route_id"));
            var shapeId = reader.GetString(reader.GetOrdinal("shape_id"));
            // Route R1 with shape S1 gives key R1_S1. A second route using S1 gets its own key and
            // its own RouteShape.
            var key = $"{routeId}_{shapeId}";

            // The first row of a group fixes its metadata and its owning trip. Later rows reuse
            // the same object.
            if (!lookup.TryGetValue(key, out var routeShape))
            {
                // NULL route_name and color become empty strings, while NULL short_name and
                // shortcut stay null.
                routeShape = new RouteShape
                {
                    RouteId   = routeId,
                    RouteName = reader.IsDBNull(reader.GetOrdinal("route_name")) ? "" : reader.GetString(reader.GetOrdinal("route_name")),
                    ShortName = reader.IsDBNull(reader.GetOrdinal("short_name")) ? null : reader.GetString(reader.GetOrdinal("short_name")),
                    Shortcut  = reader.IsDBNull(reader.GetOrdinal("shortcut")) ? null : reader.GetString(reader.GetOrdinal("shortcut")),
                    Color     = reader.IsDBNull(reader.GetOrdinal("color")) ? "" : reader.GetString(reader.GetOrdinal("color")),
                    TripId    = reader.GetString(reader.GetOrdinal("trip_id")),
                    ShapeId   = shapeId,
                    Points    = new List<Prireto.Common.Core.ShapePoint>()
                };
                // Stored before the trip check, so the first row's own point is also added below.
                lookup[key] = routeShape;
            }

            // Other trips on the same shape repeat its points, so only the group's trip adds them.
            if (routeShape.TripId != reader.GetString(reader.GetOrdinal("trip_id"))) continue;

            // Points are appended in row order, which is ordered by sequence. A NULL
            // distance_travelled becomes a null distance, not zero.
            routeShape.Points.Add(new Prireto.Common.Core.ShapePoint(
                reader.GetDouble(reader.GetOrdinal("latitude")),
                reader.GetDouble(reader.GetOrdinal("longitude")),
                reader.IsDBNull(reader.GetOrdinal("distance_travelled"))
                    ? null
                    : reader.GetDouble(reader.GetOrdinal("distance_travelled"))));
        }

        // One RouteShape per (route, shape) key. The points come only from the lowest trip_id of
        // each group, because of the sort order.
        return lookup.Values.ToList();
    }
    #endregion
}
