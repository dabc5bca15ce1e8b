/*
 * Persists GTFS static entities (agencies, calendars, calendar dates, feed info, routes, shapes,
 * stops, transfers, stop times and trips) and reports each outcome as Response<bool>. Exceptions
 * raised inside the try blocks become logged error responses. The Save methods queue DTOs on the
 * context's entity sets with AddOrUpdate variants and call SaveChanges; shapes and stops are
 * written in portions through ExecuteBy1000, and some Save methods call a save extension on the
 * context instead. The BulkSave methods hand the whole list to one context extension call. Each
 * method materializes its input, opens its own context or contexts from DataWriteContextFactory,
 * and times the write with a Stopwatch; routes first pass through BuildRoutes and its RouteType
 * filter.
 */
using Prireto.Common.Core;
using Prireto.Common.Core.Utils;
using System.Diagnostics;
using Prireto.Common.DataAccess.Domain;
using Prireto.Common.DataAccess.Enums;
using Prireto.Common.DataAccess.Extensions;
using Prireto.Integration.GTFS.DataAccess.PostgreSQL.Extensions;
using Prireto.Integration.GTFS.DataAccess.Interfaces;
using Prireto.Integration.GTFS.DataAccess.PostgreSQL.AppCode;
using Prireto.Integration.GTFS.Entities;
using Prireto.Integration.GTFS.Entities.Collections;
using Microsoft.Extensions.Logging;

namespace Prireto.Integration.GTFS.DataAccess.PostgreSQL.Services;

public partial class GTFSStaticDataWriteServices:GTFSDataWriteServiceBase, IGTFSStaticDataWriteServices
{
    /// <inheritdoc />
    public Response<bool> SaveAgencies(IUniqueEntityCollection<Agency> agencies)
    {
        // Materializing once fixes the rows, so the count logged below equals the rows iterated.
        // Because this sits before the try, an exception while enumerating the collection reaches
        // the caller instead of producing an error response.
        var rows = agencies.ToList();

        // Everything from opening the context to SaveChanges is inside the try, so a failure at
        // any of those steps is logged and returned as an error response rather than thrown.
        try
        {
            var stopWatch = new Stopwatch();
            stopWatch.Start();
            // The context belongs to this call only and is disposed when the try block is left,
            // including when SaveChanges throws.
            using var repo = DataWriteContextFactory.Create();
            
            // All agencies are queued on the same context and written by the one SaveChanges call
            // that follows, so 50 agencies mean 50 AddOrUpdate calls and a single save.
            foreach(var agency in rows)
                repo.Agencies.AddOrUpdate(agency.ToAgencyDto());
            repo.SaveChanges();

            stopWatch.Stop();
            // Elapsed time is logged only on success; the catch returns without logging the
            // stopwatch.
            _logger.LogDebug("SaveAgencies -> Saved [{agenciesCount}] items in [{executionTime}] ms", rows.Count, stopWatch.ElapsedMilliseconds);
        }
        catch (Exception e)
        {
            _logger.LogError(e, "Error on SaveAgencies with exception: [{exceptionMessage}]", e.Message);
            // Error is given false and a message carrying the exception text. The method's only
            // other result is Success(true) below.
            return Response<bool>.Error(false, $"Error on SaveAgencies with exception: [{e.Message}]");
        }

        return Response<bool>.Success(true);
    }

    /// <inheritdoc />
    public async Task<Response<bool>> SaveAgenciesAsync(IUniqueEntityCollection<Agency> agencies)
    {
        // Same flow as SaveAgencies, but it saves with SaveChangesAsync and disposes the context
        // asynchronously. The list is again built before the try.
        var agencyList = agencies.ToList();
        try
        {
            var stopWatch = new Stopwatch();
            stopWatch.Start();
            await using var repo = DataWriteContextFactory.Create();
            
            foreach(var agency in agencyList)
                repo.Agencies.AddOrUpdate(agency.ToAgencyDto());
            // Awaiting the save inside the try means a database failure here is caught just as in
            // the synchronous version.
            await repo.SaveChangesAsync();

            stopWatch.Stop();
            _logger.LogDebug("SaveAgenciesAsync -> Saved [{agenciesCount}] items in [{executionTime}] ms", agencyList.Count, stopWatch.ElapsedMilliseconds);
        }
        catch (Exception e)
        {
            _logger.LogError(e, "Error on SaveAgenciesAsync with exception: [{exceptionMessage}]", e.Message);
            return Response<bool>.Error(false, $"Error on SaveAgenciesAsync with exception: [{e.Message}]");
        }

        return Response<bool>.Success(true);
    }
    
    
    /// <inheritdoc />
    public Response<bool> SaveCalendars(IEntityCollection<Calendar> calendars)
    {
        // Taken before the try as in SaveAgencies, so the logged count and the loop use the same
        // snapshot.
        var rows = calendars.ToList();
        
        try
        {
            var stopWatch = new Stopwatch();
            stopWatch.Start();
            // The context is opened inside the try, as in every Save method, so a failing Create
            // also becomes an error response.
            using var repo = DataWriteContextFactory.Create();
            
            foreach(var calendar in rows)
            {
                var dto = calendar.ToCalendarDto();
                // dto is declared inside the loop, so each lambda compares against its own
                // ServiceId. Matching on ServiceId alone means two input calendars with the same
                // ServiceId target the same stored record.
                repo.Calendars.AddOrUpdateWithCriteria(dto, x => x.ServiceId == dto.ServiceId); //No unique id
            }
            // One SaveChanges covers the whole list and runs after every calendar has been queued.
            repo.SaveChanges();

            stopWatch.Stop();
            _logger.LogDebug("SaveCalendars -> Saved [{calendarsCount}] items in [{executionTime}] ms", rows.Count, stopWatch.ElapsedMilliseconds);
        }
        catch (Exception e)
        {
            _logger.LogError(e, "Error on SaveCalendars with exception: [{exceptionMessage}]", e.Message);
            return Response<bool>.Error(false, $"Error on SaveCalendars with exception: [{e.Message}]");
        }

        return Response<bool>.Success(true);
    }

   /// <inheritdoc />
    public async Task<Response<bool>> SaveCalendarsAsync(IEntityCollection<Calendar> calendars)
    {
        // Mirrors SaveCalendars step by step, with asynchronous save and disposal.
        var calendarList = calendars.ToList();
        try
        {
            var stopWatch = new Stopwatch();
            stopWatch.Start();
            await using var repo = DataWriteContextFactory.Create();
            
            foreach(var calendar in calendarList)
            {
                var dto = calendar.ToCalendarDto();
                // Same ServiceId matching as SaveCalendars, and each dto is captured by its own
                // lambda.
                repo.Calendars.AddOrUpdateWithCriteria(dto, x => x.ServiceId == dto.ServiceId); //No unique id
            }
            await repo.SaveChangesAsync();

            stopWatch.Stop();
            _logger.LogDebug("SaveCalendarsAsync -> Saved [{calendarsCount}] items in [{executionTime}] ms", calendarList.Count, stopWatch.ElapsedMilliseconds);
        }
        catch (Exception e)
        {
            _logger.LogError(e, "Error on SaveCalendarsAsync with exception: [{exceptionMessage}]", e.Message);
            return Response<bool>.Error(false, $"Error on SaveCalendarsAsync with exception: [{e.Message}]");
        }

        return Response<bool>.Success(true);
    }


    /// <inheritdoc />
    public async Task<Response<bool>> SaveCalendarDatesAsync(IEntityCollection<CalendarDate> calendarDates)
    {
        var calendarDateList = calendarDates.ToList();
        try
        {
            var stopWatch = new Stopwatch();
            stopWatch.Start();
            await using var repo = DataWriteContextFactory.Create();
            
            // The whole write is done by the context's SaveCalendarDatesAsync extension. This
            // method calls no SaveChanges of its own; it only times the call, logs it and converts
            // failures into an error response.
            await repo.SaveCalendarDatesAsync(calendarDateList);

            stopWatch.Stop();
            _logger.LogDebug("SaveCalendarDatesAsync -> Saved [{calendarDatesCount}] items in [{executionTime}] ms", calendarDateList.Count, stopWatch.ElapsedMilliseconds);
        }
        catch (Exception e)
        {
            _logger.LogError(e, "Error on SaveCalendarDatesAsync with exception: [{exceptionMessage}]", e.Message);
            return Response<bool>.Error(false, $"Error on SaveCalendarDatesAsync with exception: [{e.Message}]");
        }

        return Response<bool>.Success(true);
    }


    /// <inheritdoc />
    public Response<bool> SaveFeedInfo(FeedInfo feedInfo)
    {
        // The null check runs before the try, so a null feed info yields an error response and an
        // error log entry without opening a context.
        if (feedInfo == null)
        {
            _logger.LogError("SaveFeedInfo -> FeedInfo is null");
            return Response<bool>.Error(false, "FeedInfo is null");
        }

        // From here on the flow matches SaveAgencies: one context, one queued DTO and one
        // SaveChanges.
        try
        {
            var stopWatch = new Stopwatch();
            stopWatch.Start();
            using var repo = DataWriteContextFactory.Create();
            
            // Only one feed info is written per call, which is why the debug entry below reports a
            // fixed count of 1. The record is matched through the integer-id variant of
            // AddOrUpdate.
            repo.FeedInfos.AddOrUpdateWithIntegerId(feedInfo.ToFeedInfoDto());
            repo.SaveChanges();

            stopWatch.Stop();
            _logger.LogDebug("SaveFeedInfo -> Saved [1] items in [{executionTime}] ms", stopWatch.ElapsedMilliseconds);
        }
        catch (Exception e)
        {
            _logger.LogError(e, "Error on SaveFeedInfo with exception: [{exceptionMessage}]", e.Message);
            return Response<bool>.Error(false, $"Error on SaveFeedInfo with exception: [{e.Message}]");
        }

        return Response<bool>.Success(true);
    }
    
    /// <inheritdoc />
    public async Task<Response<bool>> SaveFeedInfoAsync(FeedInfo feedInfo)
    {
        // Same null guard as SaveFeedInfo, returning the same error text, but this branch writes
        // no log entry.
        if (feedInfo == null)
            return Response<bool>.Error(false, "FeedInfo is null");

        try
        {
            var stopWatch = new Stopwatch();
            stopWatch.Start();
            await using var repo = DataWriteContextFactory.Create();
            
            repo.FeedInfos.AddOrUpdateWithIntegerId(feedInfo.ToFeedInfoDto());
            await repo.SaveChangesAsync();

            stopWatch.Stop();
            _logger.LogDebug("SaveFeedInfoAsync -> Saved [1] items in [{executionTime}] ms", stopWatch.ElapsedMilliseconds);
        }
        catch (Exception e)
        {
            _logger.LogError(e, "Error on SaveFeedInfoAsync with exception: [{exceptionMessage}]", e.Message);
            return Response<bool>.Error(false, $"Error on SaveFeedInfoAsync with exception: [{e.Message}]");
        }

        return Response<bool>.Success(true);
    }


    /// <inheritdoc />
    public async Task<Response<bool>> SaveRoutesAsync(IUniqueEntityCollection<Route> routes)
    {
        // BuildRoutes applies the RouteType filter before anything is written. With RouteType set,
        // only routes whose Type.ToString() equals it ignoring case are kept, so 10 input routes
        // of which 3 match give a logged count of 3; with RouteType null or empty, every route
        // passes. The call sits before the try, so its exceptions do not become error responses.
        var routesList = BuildRoutes(routes);
        try
        {
            var stopWatch = new Stopwatch();
            stopWatch.Start();
            await using var repo = DataWriteContextFactory.Create();
            
            // The context's SaveRoutesAsync extension writes the filtered list in one call, and no
            // SaveChanges follows here.
            await repo.SaveRoutesAsync(routesList);

            stopWatch.Stop();
            _logger.LogDebug("SaveRoutesAsync -> Saved [{routesCount}] items in [{executionTime}] ms", routesList.Count, stopWatch.ElapsedMilliseconds);
        }
        catch (Exception e)
        {
            _logger.LogError(e, "Error on SaveRoutesAsync with exception: [{exceptionMessage}]", e.Message);
            return Response<bool>.Error(false, $"Error on SaveRoutesAsync with exception: [{e.Message}]");
        }

        return Response<bool>.Success(true);
    }


    /// <inheritdoc />
    public Response<bool> SaveShapes(IEntityCollection<Shape> shapes)
    {
        var shapesList = shapes.ToList();
        // The item count is logged before the try, so it appears even when the write then fails.
        _logger.LogDebug("SaveShapes -> ItemCount: [{shapesCount}]", shapesList.Count);

        try
        {
            var stopWatch = new Stopwatch();
            stopWatch.Start();
            // ExecuteBy1000 passes the list to DoSaveShapes in portions, and each portion opens
            // and saves its own context. When one portion throws, portions whose SaveChanges
            // already completed stay written, yet the method still returns an error response.
            shapesList.ExecuteBy1000(DoSaveShapes);

            stopWatch.Stop();
            _logger.LogDebug("SaveShapes -> Saved [{shapesCount}] items in [{executionTime}] ms", shapesList.Count, stopWatch.ElapsedMilliseconds);
        }
        catch (Exception e)
        {
            _logger.LogError(e, "Error on SaveShapes with exception: [{exceptionMessage}]", e.Message);
            return Response<bool>.Error(false, $"Error on SaveShapes with exception: [{e.Message}]");
        }

        return Response<bool>.Success(true);
    }
    /// <summary>
    /// Writes one portion with a fresh context and one SaveChanges, disposing the context on
    /// return. It catches nothing, so its exceptions surface in the catch of SaveShapes.
    /// </summary>
    private void DoSaveShapes(ICollection<Shape> items)
    {
        using var repo = DataWriteContextFactory.Create();
        
        foreach (var item in items)
        {
            var dto = item.ToShapeDto();
            // Shapes are matched on the pair Id and Sequence, so every point of a shape is a
            // separate record. Two inputs with the same Id and Sequence resolve to the same
            // record.
            repo.Shapes.AddOrUpdateWithKeys(dto, new object[] { dto.Id, dto.Sequence });
        }
        // The single SaveChanges makes each portion one save, whatever number of items
        // ExecuteBy1000 passes in.
        repo.SaveChanges();
    }
    
    
    /// <inheritdoc />
    public async Task<Response<bool>> SaveShapesAsync(IEntityCollection<Shape> shapes)
    {
        var shapesList = shapes.ToList();
        _logger.LogDebug("SaveShapesAsync -> ItemCount: [{shapesCount}]", shapesList.Count);

        try
        {
            var stopWatch = new Stopwatch();
            stopWatch.Start();
            // ExecuteAsyncBy1000 hands portions to DoSaveShapesAsync. As in SaveShapes, portions
            // already saved remain written when another one fails, and the response is then an
            // error.
            await shapesList.ExecuteAsyncBy1000(DoSaveShapesAsync);
            
            stopWatch.Stop();
            _logger.LogDebug("SaveShapesAsync -> Saved [{shapesCount}] items in [{executionTime}] ms", shapesList.Count, stopWatch.ElapsedMilliseconds);
        }
        catch (Exception e)
        {
            _logger.LogError(e, "Error on SaveShapesAsync with exception: [{exceptionMessage}]", e.Message);
            return Response<bool>.Error(false, $"Error on SaveShapesAsync with exception: [{e.Message}]");
        }

        return Response<bool>.Success(true);
    }
    /// <summary>
    /// Async counterpart of DoSaveShapes, with a fresh context per portion, the same Id and
    /// Sequence matching and one SaveChangesAsync.
    /// </summary>
    private async Task DoSaveShapesAsync(ICollection<Shape> items)
    {
        await using var repo = DataWriteContextFactory.Create();
        
        foreach (var item in items)
        {
            var dto = item.ToShapeDto();
            repo.Shapes.AddOrUpdateWithKeys(dto, new object[] { dto.Id, dto.Sequence });
        }
        await repo.SaveChangesAsync();
    }
    

    /// <inheritdoc />
    public Response<bool> SaveStops(IUniqueEntityCollection<Stop> stops)
    {
        var stopsList = stops.ToList();
        // Logged before the write so the count is on record even if a portion fails.
        _logger.LogDebug("SaveStops -> ItemCount: [{stopsCount}]", stopsList.Count);

        try
        {
            var stopWatch = new Stopwatch();
            stopWatch.Start();
            // Stops are written in portions like shapes, each through DoSaveStops with its own
            // context and save, so a failure can leave earlier portions saved.
            stopsList.ExecuteBy1000(DoSaveStops);
            
            stopWatch.Stop();
            _logger.LogDebug("SaveStops -> Saved [{stopsCount}] items in [{executionTime}] ms", stopsList.Count, stopWatch.ElapsedMilliseconds);
        }
        catch (Exception e)
        {
            _logger.LogError(e, "Error on SaveStops with exception: [{exceptionMessage}]", e.Message);
            return Response<bool>.Error(false, $"Error on SaveStops with exception: [{e.Message}]");
        }
        
        return Response<bool>.Success(true);
    }
    private void DoSaveStops(ICollection<Stop> items)
    {
        using var repo = DataWriteContextFactory.Create();
        // Stops go through plain AddOrUpdate with no explicit keys or criteria, unlike shapes and
        // calendars, so matching rests on whatever AddOrUpdate uses for stop DTOs.
        foreach (var item in items)
            repo.Stops.AddOrUpdate(item.ToStopDto());
        // Saves the portion once all its stops are queued.
        repo.SaveChanges();
    }
    
    
    /// <inheritdoc />
    public async Task<Response<bool>> SaveStopsAsync(IUniqueEntityCollection<Stop> stops)
    {
        var stopsList = stops.ToList();
        _logger.LogDebug("SaveStopsAsync -> ItemCount: [{stopsCount}]", stopsList.Count);

        try
        {
            var stopWatch = new Stopwatch();
            stopWatch.Start();
            // Async portioned write through DoSaveStopsAsync, with the same partial-save behaviour
            // as SaveStops.
            await stopsList.ExecuteAsyncBy1000(DoSaveStopsAsync);
            
            stopWatch.Stop();
            _logger.LogDebug("SaveStopsAsync -> Saved [{stopsCount}] items in [{executionTime}] ms", stopsList.Count, stopWatch.ElapsedMilliseconds);
        }
        catch (Exception e)
        {
            _logger.LogError(e, "Error on SaveStopsAsync with exception: [{exceptionMessage}]", e.Message);
            return Response<bool>.Error(false, $"Error on SaveStopsAsync with exception: [{e.Message}]");
        }
        
        return Response<bool>.Success(true);
    }
    private async Task DoSaveStopsAsync(ICollection<Stop> items)
    {
        // One context per portion, disposed asynchronously after its SaveChangesAsync.
        await using var repo = DataWriteContextFactory.Create();
        foreach (var item in items)
            repo.Stops.AddOrUpdate(item.ToStopDto());
        await repo.SaveChangesAsync();
    }
    

    /// <inheritdoc />
    public async Task<Response<bool>> SaveTransfersAsync(ITransferCollection transfers)
    {
        var transfersList = transfers.ToList();
        try
        {
            var stopWatch = new Stopwatch();
            stopWatch.Start();
            await using var repo = DataWriteContextFactory.Create();
            
            // The context's SaveTransfersAsync extension performs the write. This method only
            // times it, logs it and converts failures into an error response.
            await repo.SaveTransfersAsync(transfersList);

            stopWatch.Stop();
            _logger.LogDebug("SaveTransfersAsync -> Saved [{transfersCount}] items in [{executionTime}] ms", transfersList.Count, stopWatch.ElapsedMilliseconds);
        }
        catch (Exception e)
        {
            _logger.LogError(e, "Error on SaveTransfersAsync with exception: [{exceptionMessage}]", e.Message);
            return Response<bool>.Error(false, $"Error on SaveTransfersAsync with exception: [{e.Message}]");
        }

        return Response<bool>.Success(true);
    }
    

    /// <inheritdoc />
    public Response<bool> BulkSaveAgencies(IUniqueEntityCollection<Agency> agencies)
    {
        // Unlike the Save methods, the context is created before the try, so a failure in Create
        // or in ToList reaches the caller as an exception. The context stays open until the method
        // returns, including through the catch.
        using var repo = DataWriteContextFactory.Create();
        var agencyList = agencies.ToList();
        try
        {
            _logger.LogDebug("BulkSaveAgencies -> ItemCount: [{agenciesCount}]", agencyList.Count);
            
            var stopWatch = new Stopwatch();
            stopWatch.Start();
            // The whole list goes to the AddOrUpdateAgencies extension in one call, with no
            // portioning and no SaveChanges here, so persisting is up to that extension.
            repo.AddOrUpdateAgencies(agencyList);

            stopWatch.Stop();
            _logger.LogDebug("BulkSaveAgencies -> Saved [{agenciesCount}] items in [{executionTime}] ms", agencyList.Count, stopWatch.ElapsedMilliseconds);
        }
        catch (Exception e)
        {
            _logger.LogError(e, "Error on BulkSaveAgencies with exception: [{exceptionMessage}]", e.Message);
            return Response<bool>.Error(false, $"Error on BulkSaveAgencies with exception: [{e.Message}]");
        }

        return Response<bool>.Success(true);
    }
    
    /// <inheritdoc />
    public async Task<Response<bool>> BulkSaveAgenciesAsync(IUniqueEntityCollection<Agency> agencies)
    {
        // Same arrangement as BulkSaveAgencies, with the context, the list and the count log all
        // outside the try.
        await using var repo = DataWriteContextFactory.Create();
        var agencyList = agencies.ToList();
        _logger.LogDebug("BulkSaveAgenciesAsync -> ItemCount: [{agenciesCount}]", agencyList.Count);
        
        try
        {
            var stopWatch = new Stopwatch();
            stopWatch.Start();
            // AddOrUpdateAgenciesAsync receives the full list in one awaited call.
            await repo.AddOrUpdateAgenciesAsync(agencyList);

            stopWatch.Stop();
            _logger.LogDebug("BulkSaveAgenciesAsync -> Saved [{agenciesCount}] items in [{executionTime}] ms", agencyList.Count, stopWatch.ElapsedMilliseconds);
        }
        catch (Exception e)
        {
            _logger.LogError(e, "Error on BulkSaveAgenciesAsync with exception: [{exceptionMessage}]", e.Message);
            return Response<bool>.Error(false, $"Error on BulkSaveAgenciesAsync with exception: [{e.Message}]");
        }

        return Response<bool>.Success(true);
    }


    /// <inheritdoc />
    public Response<bool> BulkSaveCalendars(IEntityCollection<Calendar> calendars)
    {
        // Created outside the try, as in every BulkSave method, so the catch covers only the
        // extension call and the logging.
        using var repo = DataWriteContextFactory.Create();
        var calendarList = calendars.ToList();
        _logger.LogDebug("BulkSaveCalendars -> ItemCount: [{calendarsCount}]", calendarList.Count);
        
        try
        {
            var stopWatch = new Stopwatch();
            stopWatch.Start();
            // Calendars go to AddOrUpdateCalendars as one list, and the per-row ServiceId criteria
            // used in SaveCalendars are not applied in this method.
            repo.AddOrUpdateCalendars(calendarList);

            stopWatch.Stop();
            _logger.LogDebug("BulkSaveCalendars -> Saved [{calendarsCount}] items in [{executionTime}] ms", calendarList.Count, stopWatch.ElapsedMilliseconds);
        }
        catch (Exception e)
        {
            _logger.LogError(e, "Error on BulkSaveCalendars with exception: [{exceptionMessage}]", e.Message);
            return Response<bool>.Error(false, $"Error on BulkSaveCalendars with exception: [{e.Message}]");
        }

        return Response<bool>.Success(true);
    }
    
    /// <inheritdoc />
    public async Task<Response<bool>> BulkSaveCalendarsAsync(IEntityCollection<Calendar> calendars)
    {
        await using var repo = DataWriteContextFactory.Create();
        var calendarList = calendars.ToList();
        
        try
        {
            // The count is logged inside the try here, while the list itself is still built before
            // it.
            _logger.LogDebug("BulkSaveCalendarsAsync -> ItemCount: [{calendarsCount}]", calendarList.Count);
            
            var stopWatch = new Stopwatch();
            stopWatch.Start();
            // AddOrUpdateCalendarsAsync takes the full list in a single awaited call.
            await repo.AddOrUpdateCalendarsAsync(calendarList);

            stopWatch.Stop();
            _logger.LogDebug("BulkSaveCalendarsAsync -> Saved [{calendarsCount}] items in [{executionTime}] ms", calendarList.Count, stopWatch.ElapsedMilliseconds);
        }
        catch (Exception e)
        {
            _logger.LogError(e, "Error on BulkSaveCalendarAsync with exception: [{exceptionMessage}]", e.Message);
            return Response<bool>.Error(false, $"Error on BulkSaveCalendarAsync with exception: [{e.Message}]");
        }

        return Response<bool>.Success(true);
    }


    /// <inheritdoc />
    public Response<bool> BulkSaveCalendarDates(IEntityCollection<CalendarDate> calendarDates)
    {
        using var repo = DataWriteContextFactory.Create();
        var calendarDateList = calendarDates.ToList();
        _logger.LogDebug("BulkSaveCalendarDates -> ItemCount: [{calendarDatesCount}]", calendarDateList.Count);
        
        try
        {
            var stopWatch = new Stopwatch();
            stopWatch.Start();
            // AddOrUpdateCalendarDates receives the full list in one call, and nothing is saved
            // separately here.
            repo.AddOrUpdateCalendarDates(calendarDateList);

            stopWatch.Stop();
            _logger.LogDebug("BulkSaveCalendarDates -> Saved [{calendarDatesCount}] items in [{executionTime}] ms", calendarDateList.Count, stopWatch.ElapsedMilliseconds);
        }
        catch (Exception e)
        {
            _logger.LogError(e, "Error on BulkSaveCalendarDates with exception: [{exceptionMessage}]", e.Message);
            return Response<bool>.Error(false, $"Error on BulkSaveCalendarDates with exception: [{e.Message}]");
        }

        return Response<bool>.Success(true);
    }
    
    /// <inheritdoc />
    public async Task<Response<bool>> BulkSaveCalendarDatesAsync(IEntityCollection<CalendarDate> calendarDates)
    {
        await using var repo = DataWriteContextFactory.Create();
        var calendarDateList = calendarDates.ToList();
        _logger.LogDebug("BulkSaveCalendarDatesAsync -> ItemCount: [{calendarDatesCount}]", calendarDateList.Count);
        
        try
        {
            var stopWatch = new Stopwatch();
            stopWatch.Start();
            // This calls the same SaveCalendarDatesAsync extension as SaveCalendarDatesAsync
            // above, not an AddOrUpdate extension. The two async calendar-date methods therefore
            // write identically and differ only in whether the context is created inside the try
            // and when the count is logged.
            await repo.SaveCalendarDatesAsync(calendarDateList);

            stopWatch.Stop();
            _logger.LogDebug("BulkSaveCalendarDatesAsync -> Saved [{calendarDatesCount}] items in [{executionTime}] ms", calendarDateList.Count, stopWatch.ElapsedMilliseconds);
        }
        catch (Exception e)
        {
            _logger.LogError(e, "Error on BulkSaveCalendarDatesAsync with exception: [{exceptionMessage}]", e.Message);
            return Response<bool>.Error(false, $"Error on BulkSaveCalendarDatesAsync with exception: [{e.Message}]");
        }

        return Response<bool>.Success(true);
    }


    /// <inheritdoc />
    public Response<bool> BulkSaveRoutes(IUniqueEntityCollection<Route> routes)
    {
        using var repo = DataWriteContextFactory.Create();
        // BuildRoutes filters by the operator's RouteType before the count is logged, so the
        // logged and written counts both refer to the filtered routes.
        var routeList = BuildRoutes(routes);
        _logger.LogDebug("BulkSaveRoutes -> ItemCount: [{routesCount}]", routeList.Count);
        
        try
        {
            var stopWatch = new Stopwatch();
            stopWatch.Start();
            // AddOrUpdateRoutes receives the filtered list in one call.
            repo.AddOrUpdateRoutes(routeList);

            stopWatch.Stop();
            _logger.LogDebug("BulkSaveRoutes -> Saved [{routesCount}] items in [{executionTime}] ms", routeList.Count, stopWatch.ElapsedMilliseconds);
        }
        catch (Exception e)
        {
            _logger.LogError(e, "Error on BulkSaveRoutes with exception: [{exceptionMessage}]", e.Message);
            return Response<bool>.Error(false, $"Error on BulkSaveRoutes with exception: [{e.Message}]");
        }

        return Response<bool>.Success(true);
    }
    
    /// <inheritdoc />
    public async Task<Response<bool>> BulkSaveRoutesAsync(IUniqueEntityCollection<Route> routes)
    {
        await using var repo = DataWriteContextFactory.Create();
        // Same RouteType filtering as BulkSaveRoutes.
        var routeList = BuildRoutes(routes);
        _logger.LogDebug("BulkSaveRoutesAsync -> ItemCount: [{routesCount}]", routeList.Count);
        
        try
        {
            var stopWatch = new Stopwatch();
            stopWatch.Start();
            // Writes through the same extension that SaveRoutesAsync uses, so both async route
            // methods store the same filtered rows the same way.
            await repo.SaveRoutesAsync(routeList);

            stopWatch.Stop();
            _logger.LogDebug("BulkSaveRoutesAsync -> Saved [{routesCount}] items in [{executionTime}] ms", routeList.Count, stopWatch.ElapsedMilliseconds);
        }
        catch (Exception e)
        {
            _logger.LogError(e, "Error on BulkSaveRoutesAsync with exception: [{exceptionMessage}]", e.Message);
            return Response<bool>.Error(false, $"Error on BulkSaveRoutesAsync with exception: [{e.Message}]");
        }

        return Response<bool>.Success(true);
    }


    /// <inheritdoc />
    public Response<bool> BulkSaveShapes(IEntityCollection<Shape> shapes)
    {
        using var repo = DataWriteContextFactory.Create();
        var shapeList = shapes.ToList();
        _logger.LogDebug("BulkSaveShapes -> ItemCount: [{shapesCount}]", shapeList.Count);

        try
        {
            var stopWatch = new Stopwatch();
            stopWatch.Start();
            // All shapes go to AddOrUpdateShapes in one call on a single context, instead of in
            // the portions that SaveShapes uses.
            repo.AddOrUpdateShapes(shapeList);
            
            stopWatch.Stop();
            _logger.LogDebug("BulkSaveShapes -> Saved [{shapesCount}] items in [{executionTime}] ms", shapeList.Count, stopWatch.ElapsedMilliseconds);
        }
        catch (Exception e)
        {
            _logger.LogError(e, "Error on BulkSaveShapes with exception: [{exceptionMessage}]", e.Message);
            return Response<bool>.Error(false, $"Error on BulkSaveShapes with exception: [{e.Message}]");
        }

        return Response<bool>.Success(true);
    }
    
    /// <inheritdoc />
    public async Task<Response<bool>> BulkSaveShapesAsync(IEntityCollection<Shape> shapes)
    {
        await using var repo = DataWriteContextFactory.Create();
        var shapeList = shapes.ToList();
        _logger.LogDebug("BulkSaveShapesAsync -> ItemCount: [{shapesCount}]", shapeList.Count);

        try
        {
            var stopWatch = new Stopwatch();
            stopWatch.Start();
            // One awaited AddOrUpdateShapesAsync call with the full list on a single context.
            await repo.AddOrUpdateShapesAsync(shapeList);
            
            stopWatch.Stop();
            _logger.LogDebug("BulkSaveShapesAsync -> Saved [{shapesCount}] items in [{executionTime}] ms", shapeList.Count, stopWatch.ElapsedMilliseconds);
        }
        catch (Exception e)
        {
            _logger.LogError(e, "Error on BulkSaveShapesAsync with exception: [{exceptionMessage}]", e.Message);
            return Response<bool>.Error(false, $"Error on BulkSaveShapesAsync with exception: [{e.Message}]");
        }

        return Response<bool>.Success(true);
    }


    /// <inheritdoc />
    public Response<bool> BulkSaveStops(IUniqueEntityCollection<Stop> stops)
    {
        using var repo = DataWriteContextFactory.Create();
        var stopList = stops.ToList();
        _logger.LogDebug("BulkSaveStops -> ItemCount: [{stopsCount}]", stopList.Count);

        try
        {
            var stopWatch = new Stopwatch();
            stopWatch.Start();
            // AddOrUpdateStops takes the full list on one context, whereas SaveStops splits it
            // into portions with a context each.
            repo.AddOrUpdateStops(stopList);
            
            stopWatch.Stop();
            _logger.LogDebug("BulkSaveStops -> Saved [{stopsCount}] items in [{executionTime}] ms", stopList.Count, stopWatch.ElapsedMilliseconds);
        }
        catch (Exception e)
        {
            _logger.LogError(e, "Error on BulkSaveStops with exception: [{exceptionMessage}]", e.Message);
            return Response<bool>.Error(false, $"Error on BulkSaveStops with exception: [{e.Message}]");
        }
        
        return Response<bool>.Success(true);
    }
    
    /// <inheritdoc />
    public async Task<Response<bool>> BulkSaveStopsAsync(IUniqueEntityCollection<Stop> stops)
    {
        await using var repo = DataWriteContextFactory.Create();
        var stopList = stops.ToList();
        _logger.LogDebug("BulkSaveStopsAsync -> ItemCount: [{stopsCount}]", stopList.Count);

        try
        {
            var stopWatch = new Stopwatch();
            stopWatch.Start();
            // A single awaited AddOrUpdateStopsAsync call for the whole list.
            await repo.AddOrUpdateStopsAsync(stopList);
            
            stopWatch.Stop();
            _logger.LogDebug("BulkSaveStopsAsync -> Saved [{stopsCount}] items in [{executionTime}] ms", stopList.Count, stopWatch.ElapsedMilliseconds);
        }
        catch (Exception e)
        {
            _logger.LogError(e, "Error on BulkSaveStopsAsync with exception: [{exceptionMessage}]", e.Message);
            return Response<bool>.Error(false, $"Error on BulkSaveStopsAsync with exception: [{e.Message}]");
        }

        return Response<bool>.Success(true);
    }


    /// <inheritdoc />
    public Response<bool> BulkSaveStopTimes(IStopTimeCollection stopTimes)
    {
        using var repo = DataWriteContextFactory.Create();
        // The stop time collection is materialized after the context is opened, so a failing
        // enumeration still disposes the context on its way out to the caller.
        var stopTimeList = stopTimes.ToList();
        _logger.LogDebug("BulkSaveStopTimes -> ItemCount: [{stopTimesCount}]", stopTimeList.Count);

        try
        {
            var stopWatch = new Stopwatch();
            stopWatch.Start();
            // AddOrUpdateStopTimes receives all stop times in one call.
            repo.AddOrUpdateStopTimes(stopTimeList);
            
            stopWatch.Stop();
            _logger.LogDebug("BulkSaveStopTimes -> Saved [{stopTimesCount}] items in [{executionTime}] ms", stopTimeList.Count, stopWatch.ElapsedMilliseconds);
        }
        catch (Exception e)
        {
            _logger.LogError(e, "Error on BulkSaveStopTimes with exception: [{exceptionMessage}]", e.Message);
            return Response<bool>.Error(false, $"Error on BulkSaveStopTimes with exception: [{e.Message}]");
        }

        return Response<bool>.Success(true);
    }
    
    /// <inheritdoc />
    public async Task<Response<bool>> BulkSaveStopTimesAsync(IStopTimeCollection stopTimes)
    {
        await using var repo = DataWriteContextFactory.Create();
        var stopTimeList = stopTimes.ToList();
        _logger.LogDebug("BulkSaveStopTimesAsync -> ItemCount: [{stopTimesCount}]", stopTimeList.Count);

        try
        {
            var stopWatch = new Stopwatch();
            stopWatch.Start();
            // The async variant writes through SaveStopTimesAsync rather than an AddOrUpdate
            // extension, following the same pattern as the async calendar-date, route and transfer
            // methods.
            await repo.SaveStopTimesAsync(stopTimeList);
            
            stopWatch.Stop();
            _logger.LogDebug("BulkSaveStopTimesAsync -> Saved [{stopTimesCount}] items in [{executionTime}] ms", stopTimeList.Count, stopWatch.ElapsedMilliseconds);
        }
        catch (Exception e)
        {
            _logger.LogError(e, "Error on BulkSaveStopTimesAsync with exception: [{exceptionMessage}]", e.Message);
            return Response<bool>.Error(false, $"Error on BulkSaveStopTimesAsync with exception: [{e.Message}]");
        }

        return Response<bool>.Success(true);
    }
    

    /// <inheritdoc />
    public Response<bool> BulkSaveTransfers(ITransferCollection transfers)
    {
        using var repo = DataWriteContextFactory.Create();
        var transferList = transfers.ToList();
        _logger.LogDebug("BulkSaveTransfers -> ItemCount: [{transfersCount}]", transferList.Count);

        try
        {
            var stopWatch = new Stopwatch();
            stopWatch.Start();
            // AddOrUpdateTransfers receives the full list in one call.
            repo.AddOrUpdateTransfers(transferList);
            
            stopWatch.Stop();
            _logger.LogDebug("BulkSaveTransfers -> Saved [{transfersCount}] items in [{executionTime}] ms", transferList.Count, stopWatch.ElapsedMilliseconds);
        }
        catch (Exception e)
        {
            _logger.LogError(e, "Error on BulkSaveTransfers with exception: [{exceptionMessage}]", e.Message);
            return Response<bool>.Error(false, $"Error on BulkSaveTransfers with exception: [{e.Message}]");
        }

        return Response<bool>.Success(true);
    }
    
    /// <inheritdoc />
    public async Task<Response<bool>> BulkSaveTransfersAsync(ITransferCollection transfers)
    {
        await using var repo = DataWriteContextFactory.Create();
        var transferList = transfers.ToList();
        _logger.LogDebug("BulkSaveTransfersAsync -> ItemCount: [{transfersCount}]", transferList.Count);

        try
        {
            var stopWatch = new Stopwatch();
            stopWatch.Start();
            // Uses the same SaveTransfersAsync extension as SaveTransfersAsync; the difference
            // lies only in where the context is created and the extra count log before the write.
            await repo.SaveTransfersAsync(transferList);
            
            stopWatch.Stop();
            _logger.LogDebug("BulkSaveTransfersAsync -> Saved [{transfersCount}] items in [{executionTime}] ms", transferList.Count, stopWatch.ElapsedMilliseconds);
        }
        catch (Exception e)
        {
            _logger.LogError(e, "Error on BulkSaveTransfersAsync with exception: [{exceptionMessage}]", e.Message);
            return Response<bool>.Error(false, $"Error on BulkSaveTransfersAsync with exception: [{e.Message}]");
        }

        return Response<bool>.Success(true);
    }


    /// <inheritdoc />
    public Response<bool> BulkSaveTrips(IUniqueEntityCollection<Trip> trips)
    {
        using var repo = DataWriteContextFactory.Create();
        var tripList = trips.ToList();
        _logger.LogDebug("BulkSaveTrips -> ItemCount: [{tripsCount}]", tripList.Count);
        
        try
        {
            var stopWatch = new Stopwatch();
            stopWatch.Start();
            // AddOrUpdateTrips receives the full list in one call.
            repo.AddOrUpdateTrips(tripList);

            stopWatch.Stop();
            _logger.LogDebug("BulkSaveTrips -> Saved [{tripsCount}] items in [{executionTime}] ms", tripList.Count, stopWatch.ElapsedMilliseconds);
        }
        catch (Exception e)
        {
            _logger.LogError(e, "Error on BulkSaveTrips with exception: [{exceptionMessage}]", e.Message);
            return Response<bool>.Error(false, $"Error on BulkSaveTrips with exception: [{e.Message}]");
        }

        return Response<bool>.Success(true);
    }
    
    /// <inheritdoc />
    public async Task<Response<bool>> BulkSaveTripsAsync(IUniqueEntityCollection<Trip> trips)
    {
        await using var repo = DataWriteContextFactory.Create();
        var tripList = trips.ToList();
        _logger.LogDebug("BulkSaveTripsAsync -> ItemCount: [{tripsCount}]", tripList.Count);
        
        try
        {
            var stopWatch = new Stopwatch();
            stopWatch.Start();
            // SaveTripsAsync writes the full list. As in the other BulkSave methods, an exception
            // from it is logged and returned as an error response, while one from Create or ToList
            // is thrown.
            await repo.SaveTripsAsync(tripList);

            stopWatch.Stop();
            _logger.LogDebug("BulkSaveTripsAsync -> Saved [{tripsCount}] items in [{executionTime}] ms", tripList.Count, stopWatch.ElapsedMilliseconds);
        }
        catch (Exception e)
        {
            _logger.LogError(e, "Error on BulkSaveTripsAsync with exception: [{exceptionMessage}]", e.Message);
            return Response<bool>.Error(false, $"Error on BulkSaveTripsAsync with exception: [{e.Message}]");
        }

        return Response<bool>.Success(true);
    }
}
