/*
 * Writes GTFS static feed entities (agencies, calendars, calendar dates, feed info, routes,
 * shapes, stops, stop times, transfers and trips) into PostgreSQL and refreshes the derived
 * database objects afterwards. Each save method turns its input into a list, opens its own
 * short-lived write context from the factory held by the base class, passes the list to that
 * context's matching save call, times the call, and turns the outcome into a Response<bool>
 * instead of throwing. A PostgreSQL deadlock produces its own error text; every other exception
 * inside the try produces a generic error carrying the exception message. The only state the
 * methods share is the operator settings read once at construction, which filter routes and
 * control route shortcut updates.
 */
using System.Diagnostics;
using Prireto.Common.Core;
using Prireto.Common.DataAccess.Domain;
using Prireto.Common.DataAccess.Enums;
using Prireto.Integration.GTFS.DataAccess.Interfaces;
using Prireto.Integration.GTFS.DataAccess.PostgreSQL.AppCode;
using Prireto.Integration.GTFS.DataAccess.PostgreSQL.Interfaces;
using Prireto.Integration.GTFS.DataAccess.PostgreSQL.Extensions;
using Prireto.Integration.GTFS.DataAccess.Domain;
using Prireto.Integration.GTFS.Domain;
using Prireto.Integration.GTFS.Entities;
using Prireto.Integration.GTFS.Entities.Collections;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using Npgsql;
using Prireto.Integration.GTFS.Interfaces;

namespace Prireto.Integration.GTFS.DataAccess.PostgreSQL.Services;

/// <summary>
/// Stateless apart from the settings snapshot and logger, so calls do not share a database context;
/// each call creates and disposes its own.
/// </summary>
public class GtfsStaticDataWriteServices : GTFSDataWriteServiceBase, IGtfsStaticDataWriteServices
{
    /// <summary>
    /// Read once in the constructor, so later changes behind the settings provider are not seen by
    /// this instance.
    /// </summary>
    private readonly GTFSOperatorSettings _operatorSettings;
    private readonly ILogger<GtfsStaticDataWriteServices> _logger;

    public GtfsStaticDataWriteServices(
        IGtfsDataWriteContextFactory dataWriteContextFactory,
        IGTFSOperatorSettingsProvider operatorSettingsProvider,
        ILoggerFactory loggerFactory)
        : base(dataWriteContextFactory, loggerFactory)
    {
        _operatorSettings = operatorSettingsProvider.Get();
        _logger = loggerFactory.CreateLogger<GtfsStaticDataWriteServices>();
    }

    /// <summary>
    /// The same pattern is used by the other collection-based save methods: materialise, create the
    /// context, save, log the count and the time, and return success or a captured error.
    /// </summary>
    public async Task<Response<bool>> SaveAgenciesAsync(IUniqueEntityCollection<Agency> agencies)
    {
        // Materialised before the try block, so an exception thrown while enumerating the
        // collection reaches the caller instead of becoming an Error response.
        var agencyList = agencies.ToList();

        try
        {
            var stopWatch = Stopwatch.StartNew();
            // Because of await using, the context is disposed when the try block exits, before any
            // catch block runs. The stopwatch therefore covers context creation and the save, but
            // not disposal.
            await using var repo = DataWriteContextFactory.Create("SaveAgenciesAsync");
            await repo.SaveAgenciesAsync(agencyList);
            stopWatch.Stop();

            // The logged count is the size of the list handed in, not a number of rows reported by
            // the database.
            _logger.LogDebug("SaveAgenciesAsync -> Saved [{agenciesCount}] items in [{executionTime}] ms",
                agencyList.Count, stopWatch.ElapsedMilliseconds);

            return Response<bool>.Success(true, "", nameof(SaveAgenciesAsync));
        }
        catch (PostgresException ex) when (ex.SqlState == PostgresErrorCodes.DeadlockDetected)
        {
            // Logged as a warning without the exception object, so no stack trace is recorded for
            // deadlocks.
            _logger.LogWarning("Deadlock on SaveAgenciesAsync.");
            return Response<bool>.Error($"Deadlock on {nameof(SaveAgenciesAsync)}.", nameof(SaveAgenciesAsync));
        }
        catch (Exception ex)
        {
            // Passes the exception itself so the logger keeps the stack trace, and also copies its
            // message into a structured field.
            _logger.LogError(ex, "Error on SaveAgenciesAsync with exception: [{exceptionMessage}]",
                ex.Message);

            return Response<bool>.Error($"Error on {nameof(SaveAgenciesAsync)} with exception: [{ex.Message}]",
                nameof(SaveAgenciesAsync));
        }
    }

    /// <summary>
    /// The calendars are saved with the same pattern, with no filtering or transformation before
    /// the context call.
    /// </summary>
    public async Task<Response<bool>> SaveCalendarsAsync(IEntityCollection<Calendar> calendars)
    {
        var calendarList = calendars.ToList();

        try
        {
            var stopWatch = Stopwatch.StartNew();
            await using var repo = DataWriteContextFactory.Create("SaveCalendarsAsync");
            await repo.SaveCalendarsAsync(calendarList);
            stopWatch.Stop();

            _logger.LogDebug("SaveCalendarsAsync -> Saved [{calendarsCount}] items in [{executionTime}] ms",
                calendarList.Count, stopWatch.ElapsedMilliseconds);

            return Response<bool>.Success(true, "", nameof(SaveCalendarsAsync));
        }
        catch (PostgresException ex) when (ex.SqlState == PostgresErrorCodes.DeadlockDetected)
        {
            _logger.LogWarning("Deadlock on SaveCalendarsAsync.");
            return Response<bool>.Error($"Deadlock on {nameof(SaveCalendarsAsync)}.", nameof(SaveCalendarsAsync));
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error on SaveCalendarsAsync with exception: [{exceptionMessage}]",
                ex.Message);

            return Response<bool>.Error($"Error on {nameof(SaveCalendarsAsync)} with exception: [{ex.Message}]",
                nameof(SaveCalendarsAsync));
        }
    }

    /// <summary>
    /// Calendar dates pass through unchanged; the context's SaveCalendarDatesAsync decides how they
    /// are written.
    /// </summary>
    public async Task<Response<bool>> SaveCalendarDatesAsync(IEntityCollection<CalendarDate> calendarDates)
    {
        var calendarDateList = calendarDates.ToList();

        try
        {
            var stopWatch = Stopwatch.StartNew();
            await using var repo = DataWriteContextFactory.Create("SaveCalendarDatesAsync");
            await repo.SaveCalendarDatesAsync(calendarDateList);
            stopWatch.Stop();

            _logger.LogDebug("SaveCalendarDatesAsync -> Saved [{calendarDatesCount}] items in [{executionTime}] ms",
                calendarDateList.Count, stopWatch.ElapsedMilliseconds);

            return Response<bool>.Success(true, "", nameof(SaveCalendarDatesAsync));
        }
        catch (PostgresException ex) when (ex.SqlState == PostgresErrorCodes.DeadlockDetected)
        {
            _logger.LogWarning("Deadlock on SaveCalendarDatesAsync.");
            return Response<bool>.Error($"Deadlock on {nameof(SaveCalendarDatesAsync)}.", nameof(SaveCalendarDatesAsync));
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error on SaveCalendarDatesAsync with exception: [{exceptionMessage}]",
                ex.Message);

            return Response<bool>.Error($"Error on {nameof(SaveCalendarDatesAsync)} with exception: [{ex.Message}]",
                nameof(SaveCalendarDatesAsync));
        }
    }

    /// <summary>
    /// Unlike the collection methods, this one writes a single entity through raw SQL rather than
    /// through a save method on the context.
    /// </summary>
    public async Task<Response<bool>> SaveFeedInfoAsync(FeedInfo? feedInfo)
    {
        // A null argument returns an error at once, without opening a database context or logging
        // anything.
        if (feedInfo == null)
        {
            return Response<bool>.Error(false, "FeedInfo is null", nameof(SaveFeedInfoAsync));
        }

        try
        {
            await using var repo = DataWriteContextFactory.Create("SaveFeedInfoAsync");
            // The DTO is converted inside the try, so a mapping failure comes back as an Error
            // response. The stopwatch starts only after the conversion, so the logged time covers
            // just the SQL call.
            var feedInfoDto = feedInfo.ToFeedInfoDto();
            var stopWatch = Stopwatch.StartNew();
            // ExecuteSqlInterpolatedAsync takes a FormattableString and sends each interpolated
            // value as a database parameter, not as text spliced into the SQL.
            await repo.Database.ExecuteSqlInterpolatedAsync(FeedInfoDto.UpsertSql(feedInfoDto));
            stopWatch.Stop();

            _logger.LogDebug("SaveFeedInfoAsync -> Saved [1] item in [{executionTime}] ms",
                stopWatch.ElapsedMilliseconds);

            return Response<bool>.Success(true, "", nameof(SaveFeedInfoAsync));
        }
        catch (PostgresException ex) when (ex.SqlState == PostgresErrorCodes.DeadlockDetected)
        {
            _logger.LogWarning("Deadlock on SaveFeedInfoAsync.");
            return Response<bool>.Error($"Deadlock on {nameof(SaveFeedInfoAsync)}.", nameof(SaveFeedInfoAsync));
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error on SaveFeedInfoAsync with exception: [{exceptionMessage}]",
                ex.Message);

            return Response<bool>.Error($"Error on {nameof(SaveFeedInfoAsync)} with exception: [{ex.Message}]",
                nameof(SaveFeedInfoAsync));
        }
    }

    /// <summary>
    /// The rules dictionary is not read here; it is passed on to the context along with the
    /// filtered routes.
    /// </summary>
    public async Task<Response<bool>> SaveRoutesAsync(IUniqueEntityCollection<Route> routes, IDictionary<string, string> rules)
    {
        // Filtering happens before the try, so the saved and logged count is the filtered count.
        // For example, with 10 incoming routes of which 3 match the configured type, 3 are saved
        // and "[3]" is logged.
        var routesList = BuildRoutes(routes);

        try
        {
            var stopWatch = Stopwatch.StartNew();
            await using var repo = DataWriteContextFactory.Create("SaveRoutesAsync");
            
            // The operator's UpdateRouteShortcut flag travels with every route save, so one
            // operator's setting applies to all of its route writes.
            await repo.SaveRoutesAsync(routesList,rules, _operatorSettings.UpdateRouteShortcut);
            stopWatch.Stop();

            _logger.LogDebug("SaveRoutesAsync -> Saved [{routesCount}] items in [{executionTime}] ms",
                routesList.Count, stopWatch.ElapsedMilliseconds);

            return Response<bool>.Success(true, "", nameof(SaveRoutesAsync));
        }
        catch (PostgresException ex) when (ex.SqlState == PostgresErrorCodes.DeadlockDetected)
        {
            _logger.LogWarning("Deadlock on SaveRoutesAsync.");
            return Response<bool>.Error($"Deadlock on {nameof(SaveRoutesAsync)}.", nameof(SaveRoutesAsync));
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error on SaveRoutesAsync with exception: [{exceptionMessage}]",
                ex.Message);

            return Response<bool>.Error($"Error on {nameof(SaveRoutesAsync)} with exception: [{ex.Message}]",
                nameof(SaveRoutesAsync));
        }
    }

    /// <summary>
    /// Shapes follow the plain save pattern. The list count is the number of shape entries handed
    /// in, whatever the context does with them.
    /// </summary>
    public async Task<Response<bool>> SaveShapesAsync(IEntityCollection<Shape> shapes)
    {
        var shapeList = shapes.ToList();

        try
        {
            var stopWatch = Stopwatch.StartNew();
            await using var repo = DataWriteContextFactory.Create("SaveShapesAsync");
            await repo.SaveShapesAsync(shapeList);
            stopWatch.Stop();

            _logger.LogDebug("SaveShapesAsync -> Saved [{shapesCount}] items in [{executionTime}] ms",
                shapeList.Count, stopWatch.ElapsedMilliseconds);

            return Response<bool>.Success(true, "", nameof(SaveShapesAsync));
        }
        catch (PostgresException ex) when (ex.SqlState == PostgresErrorCodes.DeadlockDetected)
        {
            _logger.LogWarning("Deadlock on SaveShapesAsync.");
            return Response<bool>.Error($"Deadlock on {nameof(SaveShapesAsync)}.", nameof(SaveShapesAsync));
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error on SaveShapesAsync with exception: [{exceptionMessage}]",
                ex.Message);

            return Response<bool>.Error($"Error on {nameof(SaveShapesAsync)} with exception: [{ex.Message}]",
                nameof(SaveShapesAsync));
        }
    }

    /// <summary>
    /// Stops, like routes and trips, take a rules dictionary that is passed on to the context
    /// untouched.
    /// </summary>
    public async Task<Response<bool>> SaveStopsAsync(IUniqueEntityCollection<Stop> stops, IDictionary<string, string> rules)
    {
        var stopList = stops.ToList();

        try
        {
            var stopWatch = Stopwatch.StartNew();
            await using var repo = DataWriteContextFactory.Create("SaveStopsAsync");
            await repo.SaveStopsAsync(stopList, rules);
            stopWatch.Stop();

            _logger.LogDebug("SaveStopsAsync -> Saved [{stopsCount}] items in [{executionTime}] ms",
                stopList.Count, stopWatch.ElapsedMilliseconds);

            return Response<bool>.Success(true, "", nameof(SaveStopsAsync));
        }
        catch (PostgresException ex) when (ex.SqlState == PostgresErrorCodes.DeadlockDetected)
        {
            _logger.LogWarning("Deadlock on SaveStopsAsync.");
            return Response<bool>.Error($"Deadlock on {nameof(SaveStopsAsync)}.", nameof(SaveStopsAsync));
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error on SaveStopsAsync with exception: [{exceptionMessage}]",
                ex.Message);

            return Response<bool>.Error($"Error on {nameof(SaveStopsAsync)} with exception: [{ex.Message}]",
                nameof(SaveStopsAsync));
        }
    }

    /// <summary>
    /// IStopTimeCollection is enumerated directly into a list; no ordering or grouping is applied
    /// here before saving.
    /// </summary>
    public async Task<Response<bool>> SaveStopTimesAsync(IStopTimeCollection stopTimes)
    {
        var stopTimeList = stopTimes.ToList();

        try
        {
            var stopWatch = Stopwatch.StartNew();
            await using var repo = DataWriteContextFactory.Create("SaveStopTimesAsync");
            await repo.SaveStopTimesAsync(stopTimeList);
            stopWatch.Stop();

            _logger.LogDebug("SaveStopTimesAsync -> Saved [{stopTimesCount}] items in [{executionTime}] ms",
                stopTimeList.Count, stopWatch.ElapsedMilliseconds);

            return Response<bool>.Success(true, "", nameof(SaveStopTimesAsync));
        }
        catch (PostgresException ex) when (ex.SqlState == PostgresErrorCodes.DeadlockDetected)
        {
            _logger.LogWarning("Deadlock on SaveStopTimesAsync.");
            return Response<bool>.Error($"Deadlock on {nameof(SaveStopTimesAsync)}.", nameof(SaveStopTimesAsync));
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error on SaveStopTimesAsync with exception: [{exceptionMessage}]",
                ex.Message);

            return Response<bool>.Error($"Error on {nameof(SaveStopTimesAsync)} with exception: [{ex.Message}]",
                nameof(SaveStopTimesAsync));
        }
    }

    /// <summary>
    /// Transfers are saved through ITransferCollection with the same error handling as the other
    /// entity types.
    /// </summary>
    public async Task<Response<bool>> SaveTransfersAsync(ITransferCollection transfers)
    {
        var transfersList = transfers.ToList();

        try
        {
            var stopWatch = Stopwatch.StartNew();
            await using var repo = DataWriteContextFactory.Create("SaveTransfersAsync");
            await repo.SaveTransfersAsync(transfersList);
            stopWatch.Stop();

            _logger.LogDebug("SaveTransfersAsync -> Saved [{transfersCount}] items in [{executionTime}] ms",
                transfersList.Count, stopWatch.ElapsedMilliseconds);

            return Response<bool>.Success(true, "", nameof(SaveTransfersAsync));
        }
        catch (PostgresException ex) when (ex.SqlState == PostgresErrorCodes.DeadlockDetected)
        {
            _logger.LogWarning("Deadlock on SaveTransfersAsync.");
            return Response<bool>.Error($"Deadlock on {nameof(SaveTransfersAsync)}.", nameof(SaveTransfersAsync));
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error on SaveTransfersAsync with exception: [{exceptionMessage}]",
                ex.Message);

            return Response<bool>.Error($"Error on {nameof(SaveTransfersAsync)} with exception: [{ex.Message}]",
                nameof(SaveTransfersAsync));
        }
    }

    /// <summary>
    /// Trips are not filtered by route type here, even though routes are filtered in
    /// SaveRoutesAsync.
    /// </summary>
    public async Task<Response<bool>> SaveTripsAsync(IUniqueEntityCollection<Trip> trips, IDictionary<string, string> rules)
    {
        var tripList = trips.ToList();

        try
        {
            var stopWatch = Stopwatch.StartNew();
            await using var repo = DataWriteContextFactory.Create("SaveTripsAsync");
            await repo.SaveTripsAsync(tripList, rules);
            stopWatch.Stop();

            _logger.LogDebug("SaveTripsAsync -> Saved [{tripsCount}] items in [{executionTime}] ms",
                tripList.Count, stopWatch.ElapsedMilliseconds);

            return Response<bool>.Success(true, "", nameof(SaveTripsAsync));
        }
        catch (PostgresException ex) when (ex.SqlState == PostgresErrorCodes.DeadlockDetected)
        {
            _logger.LogWarning("Deadlock on SaveTripsAsync.");
            return Response<bool>.Error($"Deadlock on {nameof(SaveTripsAsync)}.", nameof(SaveTripsAsync));
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error on SaveTripsAsync with exception: [{exceptionMessage}]",
                ex.Message);

            return Response<bool>.Error($"Error on {nameof(SaveTripsAsync)} with exception: [{ex.Message}]",
                nameof(SaveTripsAsync));
        }
    }
    
    /// <summary>
    /// Has no try/catch and returns no Response, so any database error surfaces to the caller as an
    /// exception. It uses the system data context rather than a write context.
    /// </summary>
    public async Task RunInitialScriptsAsync(bool isConcurrent = true)
    {
        await using var systemRepo = DataWriteContextFactory.CreateSystemDataContext("RunInitialScriptsAsync");
        // The scripts are listed in the order they are meant to run: the procedure first, then the
        // trip, stop and shape views. When isConcurrent is false, the interpolation leaves only an
        // extra space where CONCURRENTLY would be. The shape_info refresh never uses CONCURRENTLY,
        // whatever the flag. In PostgreSQL, a concurrent refresh lets readers keep querying the
        // old data but requires a unique index on the view.
        var databaseScripts = new List<DatabaseScriptFile>
        {
            new()
            {
                // A stored procedure call, which is why it is tagged as a Procedure rather than a
                // MaterializedView.
                Content = "CALL gtfs.update_route_shortcut()",
                ContentType = DatabaseObjectType.Procedure,
                Name = "Update Route Shortcut"
            },
            new()
            {
                Content = $"REFRESH MATERIALIZED VIEW {(isConcurrent? "CONCURRENTLY" : "")} gtfs.trip_info",
                ContentType = DatabaseObjectType.MaterializedView,
                Name = "Update Trip Info"
            },
            new()
            {
                Content = $"REFRESH MATERIALIZED VIEW {(isConcurrent? "CONCURRENTLY" : "")} gtfs.stop_info",
                ContentType = DatabaseObjectType.MaterializedView,
                Name = "Update Stop Info"
            },
            new()
            {
                Content = "REFRESH MATERIALIZED VIEW gtfs.shape_info",
                ContentType = DatabaseObjectType.MaterializedView,
                Name = "Update Shape Info"
            }
        };

        // The whole batch is handed over in one call and awaited before the nearest stop summary
        // below is refreshed.
        await systemRepo.RunDatabaseScriptsAsync(databaseScripts, true);

        // Run on its own after the batch has completed, so the nearest stop summary is refreshed
        // after the trip, stop and shape views. It honours the isConcurrent flag the same way they
        // do.
        systemRepo.RunDatabaseScript(new DatabaseScriptFile
        {
            Content =
                $"REFRESH MATERIALIZED VIEW {(isConcurrent ? "CONCURRENTLY" : "")} gtfs.nearest_stop_summary",
            ContentType = DatabaseObjectType.MaterializedView,
            Name = "Update Nearest Stop Summary"
        }, true);
    }

    /// <summary>
    /// Returns a new list in both branches, so the caller never holds the original collection.
    /// </summary>
    private IList<Route> BuildRoutes(IUniqueEntityCollection<Route> sources)
    {
        // A null or empty RouteType setting means no filtering, and every route is returned.
        if (string.IsNullOrEmpty(_operatorSettings.RouteType))
        {
            return sources.ToList();
        }

        // Compares the setting with the string form of each route's Type, case-insensitively under
        // the invariant culture. For example, a setting of "bus" keeps a route whose Type prints
        // as "Bus" and drops one whose Type prints as "Tram".
        return sources.Where(x =>
            _operatorSettings.RouteType.Equals(x.Type.ToString(), StringComparison.InvariantCultureIgnoreCase)).ToList();
    }
}
