/*
 * Keeps an in-memory snapshot of GTFS static data read from PostgreSQL as frozen dictionaries,
 * which readers take through Volatile.Read properties while a refresh replaces them one at a time
 * with Volatile.Write. A refresh needs three calls in order. TryStartRefresh claims the
 * single-slot semaphore and swaps in an unfinished completion source, then RefreshAsync reloads
 * the tables and builds derived lookups, and its finally block calls FinishRefresh to complete
 * that source and release the semaphore. The table loads run in parallel. Shapes, NDOV stop codes,
 * timezones, trip info, stop info and scheduled departures follow in a fixed order because each
 * reads fields the earlier steps wrote. WaitUntilReadyAsync lets callers wait out a refresh in
 * progress, and IsServiceActiveOnDate answers service-day questions from the loaded calendars.
 */
using System.Collections.Concurrent;
using System.Collections.Frozen;
using System.Diagnostics;
using Prireto.Common.Core.Extensions;
using Prireto.Integration.GTFS.DataAccess.Domain;
using Prireto.Integration.GTFS.DataAccess.Interfaces;
using Prireto.Integration.GTFS.DataAccess.PostgreSQL.AppCode;
using Prireto.Integration.GTFS.DataAccess.PostgreSQL.Interfaces;
using Prireto.Integration.GTFS.Interfaces;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using TimeZoneConverter;

namespace Prireto.Integration.GTFS.DataAccess.PostgreSQL.Services;

using Domain = DataAccess.Domain;
using ShapePoint = Prireto.Common.Core.ShapePoint;

public class GtfsStaticStore : IGtfsStaticStore
{
    /// <summary>
    /// Hands out a new data context per call; each load method and GetActiveRouteIdsForLineAsync
    /// disposes the one it created.
    /// </summary>
    private IGTFSDataReadContextFactory _dataReadContextFactory;
    
    /// <summary>
    /// After construction each lookup below is only replaced whole by a Volatile.Write, never
    /// changed in place, so a reader holding one keeps a consistent table while a refresh runs.
    /// </summary>
    private FrozenDictionary<string, AgencyDto> _agenciesById;
    private FrozenDictionary<string, RouteDto> _routesById;
    private FrozenDictionary<string, StopDto> _stopsById;
    private FrozenDictionary<long, StopDto> _stopsByPk;
    private FrozenDictionary<string, TripDto> _tripsById;
    private FrozenDictionary<string, long> _shapePkById;
    private FrozenDictionary<string, TransferDto[]> _transfersByFromStopId;
    /// <summary>
    /// Has no public property; BuildTripInfo reads it to find each trip's first and last stop.
    /// </summary>
    private FrozenDictionary<long, TripEndpointDto> _tripEndpointsByTripPk;
    private FrozenDictionary<string, long> _servicePks;
    private FrozenDictionary<string, long> _calendarPks;
    private FrozenDictionary<string, CalendarDto> _calendarsByServiceId;
    private FrozenDictionary<string, CalendarDateDto[]> _calendarDatesByServiceId;
    private FrozenDictionary<string, TimeZoneInfo> _timeZoneInfoByAgencyId;
    private FrozenDictionary<long, TripInfo> _tripInfoByTripPk;
    private FrozenDictionary<string, TripInfo[]> _tripInfoByRouteId;
    private FrozenDictionary<long, StopInfo[]> _stopInfoByTripPk;
    /// <summary>
    /// Has no public property; UpdateTripsAsync writes it and UpdateShapesAsync reads it to join
    /// trips to shape points.
    /// </summary>
    private FrozenDictionary<long, string> _shapeIdByTripPk;
    private FrozenDictionary<long, ShapePoint[]> _shapesByTripPk;
    private FrozenDictionary<long, ScheduledDeparture[]> _scheduledDeparturesByStopPk;
    private FrozenDictionary<string, string> _stopIdByNdovStopCode;
    private FrozenDictionary<string, IList<string>> _ndovStopCodesByStopId;
    private FrozenDictionary<string, IList<string>> _routeIdsByNdovPlanningNumber;
    private FrozenDictionary<string, string> _ndovPlanningNumberByRouteId;
    /// <summary>
    /// Complete whenever no refresh is running. StartRefresh replaces it with an unfinished source
    /// and FinishRefresh completes it, both under _refreshLock.
    /// </summary>
    private TaskCompletionSource _staticAvailable;
    
    private readonly GTFS.Domain.GTFSOperatorSettings _operatorSettings;
    /// <summary>
    /// A count of one lets a single refresh hold the slot; TryStartRefresh takes it without waiting
    /// and FinishRefresh gives it back.
    /// </summary>
    private readonly SemaphoreSlim _semaphore;
    private readonly object _refreshLock;
    private readonly ILogger<GtfsStaticStore> _logger;

	/// <summary>
	/// Every lookup starts as an empty frozen dictionary, so the properties never return null.
	/// _staticAvailable starts completed, so before the first refresh WaitUntilReadyAsync returns
	/// at once with those empty tables. Operator settings are read once here and reused by every
	/// normalization.
	/// </summary>
	public GtfsStaticStore(IGTFSDataReadContextFactory dataReadContextFactory, IGTFSOperatorSettingsProvider operatorSettingsProvider, ILoggerFactory loggerFactory)
	{
        _dataReadContextFactory = dataReadContextFactory;
        
        _agenciesById = FrozenDictionary<string, AgencyDto>.Empty;
        _routesById = FrozenDictionary<string, RouteDto>.Empty;
        _stopsById = FrozenDictionary<string, StopDto>.Empty;
        _stopsByPk = FrozenDictionary<long, StopDto>.Empty;
        _tripsById = FrozenDictionary<string, TripDto>.Empty;
        _shapePkById = FrozenDictionary<string, long>.Empty;
        _transfersByFromStopId = FrozenDictionary<string, TransferDto[]>.Empty;
        _tripEndpointsByTripPk = FrozenDictionary<long, TripEndpointDto>.Empty;
        _servicePks = FrozenDictionary<string, long>.Empty;
        _calendarPks = FrozenDictionary<string, long>.Empty;
        _calendarsByServiceId = FrozenDictionary<string, CalendarDto>.Empty;
        _calendarDatesByServiceId = FrozenDictionary<string, CalendarDateDto[]>.Empty;
        _timeZoneInfoByAgencyId = FrozenDictionary<string, TimeZoneInfo>.Empty;
        _tripInfoByTripPk = FrozenDictionary<long, TripInfo>.Empty;
        _tripInfoByRouteId = FrozenDictionary<string, TripInfo[]>.Empty;
        _stopInfoByTripPk = FrozenDictionary<long, StopInfo[]>.Empty;
        _shapeIdByTripPk = FrozenDictionary<long, string>.Empty;
        _shapesByTripPk = FrozenDictionary<long, ShapePoint[]>.Empty;
        _scheduledDeparturesByStopPk = FrozenDictionary<long, ScheduledDeparture[]>.Empty;
        _stopIdByNdovStopCode = FrozenDictionary<string, string>.Empty;
        _ndovStopCodesByStopId = FrozenDictionary<string, IList<string>>.Empty;
        _routeIdsByNdovPlanningNumber = FrozenDictionary<string, IList<string>>.Empty;
        _ndovPlanningNumberByRouteId = FrozenDictionary<string, string>.Empty;
        _staticAvailable = CreateCompletedRefreshTcs();
        
        _operatorSettings = operatorSettingsProvider.Get();
        _semaphore = new SemaphoreSlim(1, 1);
        _refreshLock = new object();
        _logger = loggerFactory.CreateLogger<GtfsStaticStore>();
	}

	/// <summary>
	/// Volatile.Read pairs with the Volatile.Write in the load methods, so a reader sees a fully
	/// built dictionary. Each property is read on its own, so two properties read during a refresh
	/// may come from different refreshes, for example TripsById already new while TripInfoByTripPk
	/// is still old.
	/// </summary>
	public FrozenDictionary<string, AgencyDto> AgenciesById => Volatile.Read(ref _agenciesById);
	public FrozenDictionary<string, RouteDto> RoutesById => Volatile.Read(ref _routesById);
	public FrozenDictionary<string, StopDto> StopsById => Volatile.Read(ref _stopsById);
	public FrozenDictionary<long, StopDto> StopsByPk => Volatile.Read(ref _stopsByPk);
	public FrozenDictionary<string, TripDto> TripsById => Volatile.Read(ref _tripsById);
	public FrozenDictionary<string, long> ShapePkById => Volatile.Read(ref _shapePkById);
	public FrozenDictionary<string, TransferDto[]> TransfersByFromStopId => Volatile.Read(ref _transfersByFromStopId);
	public FrozenDictionary<string, long> ServicePks => Volatile.Read(ref _servicePks);
	public FrozenDictionary<string, long> CalendarPks => Volatile.Read(ref _calendarPks);
	public FrozenDictionary<string, CalendarDto> CalendarsByServiceId => Volatile.Read(ref _calendarsByServiceId);
	public FrozenDictionary<string, CalendarDateDto[]> CalendarDatesByServiceId => Volatile.Read(ref _calendarDatesByServiceId);
	public FrozenDictionary<string, TimeZoneInfo> TimeZoneInfoByAgencyId => Volatile.Read(ref _timeZoneInfoByAgencyId);
	public FrozenDictionary<long, TripInfo> TripInfoByTripPk => Volatile.Read(ref _tripInfoByTripPk);
	public FrozenDictionary<string, TripInfo[]> TripInfoByRouteId => Volatile.Read(ref _tripInfoByRouteId);
	public FrozenDictionary<long, StopInfo[]> StopInfoByTripPk => Volatile.Read(ref _stopInfoByTripPk);
	public FrozenDictionary<long, ShapePoint[]> ShapesByTripPk => Volatile.Read(ref _shapesByTripPk);
	public FrozenDictionary<long, ScheduledDeparture[]> ScheduledDeparturesByStopPk => Volatile.Read(ref _scheduledDeparturesByStopPk);
    public FrozenDictionary<string, string> StopIdByNdovStopCode => Volatile.Read(ref _stopIdByNdovStopCode);
    public FrozenDictionary<string, IList<string>> NdovStopCodesByStopId => Volatile.Read(ref _ndovStopCodesByStopId);
    public FrozenDictionary<string, IList<string>> RouteIdsByNdovPlanningNumber => Volatile.Read(ref _routeIdsByNdovPlanningNumber);
    public FrozenDictionary<string, string> NdovPlanningNumberByRouteId => Volatile.Read(ref _ndovPlanningNumberByRouteId);

    /// <summary>
    /// Expects TryStartRefresh to have returned true first, because the finally block calls
    /// FinishRefresh, which releases the semaphore. Without that, the release either frees another
    /// caller's hold, so later refreshes can overlap, or throws SemaphoreFullException.
    /// </summary>
    public async Task RefreshAsync(IDictionary<string, string> rules, bool useNdov = false)
    {
        // The finally block runs whether or not a step throws, so waiters are released even after
        // a failure. Lookups written before the failure keep their new values and the rest keep
        // the previous ones.
        try
        {
            _logger.LogDebug("Refreshing GTFS static data...");
            
            var mainStopwatch = Stopwatch.StartNew();
            // These nine loads start together, and each one uses its own context from the factory.
            // They write only their own fields (and, with useNdov, the NDOV matches in the
            // database), so their order does not matter.
            var agencies = UpdateAgenciesAsync();
            var calendarPks = UpdateCalendarPksAsync();
            var calendars = UpdateCalendarsAsync();
            var tripEndpoints = UpdateTripEndpointsAsync();
            var servicePks = UpdateServicePksAsync();
            var transfers = UpdateTransfersAsync();
            var trips = UpdateTripsAsync(rules);
            var routes = UpdateRoutesAsync(rules, useNdov);
            var stops = UpdateStopsAsync(rules, useNdov);

            // The awaited WhenAll completes only after all nine tasks have finished, so no load is
            // still running when a failure reaches the catch.
            await Task.WhenAll(agencies, calendarPks, calendars, routes, stops, tripEndpoints, trips, servicePks, transfers);
            // Runs after the parallel loads because it reads _shapeIdByTripPk, which
            // UpdateTripsAsync writes; started earlier, it would pair shapes with the previous
            // refresh's trips.
            await UpdateShapesAsync();
            // Runs after UpdateStopsAsync, which with useNdov first runs the stop matching in the
            // database, so the stop code lookups are read after that step has finished.
            await UpdateNdovStopMappingAsync();
            
            // These builds read only fields loaded above, and their order matters. Timezones need
            // agencies, and trip info needs trips, endpoints, routes and stops. Stop info needs
            // trips, and scheduled departures need both stop info and trip info.
            BuildTimezoneInfoByAgencyId();
            BuildTripInfo(rules);
            await BuildStopInfoAsync(rules);
            BuildScheduledDepartures();
            
            mainStopwatch.Stop();
            
            _logger.LogDebug("GTFS static data refreshed in {ElapsedMilliseconds} ms", mainStopwatch.ElapsedMilliseconds);
            //Log memory AFTER swap
            LogMemory("After swap");

            LogMemory("Before GC");
            // The first collection queues finalizable objects and WaitForPendingFinalizers runs
            // their finalizers. The second collection then frees what those finalizers released,
            // so the After GC figure is taken after both rounds.
            GC.Collect();
            GC.WaitForPendingFinalizers();
            GC.Collect();
            LogMemory("After GC");
        }
        catch (Exception e)
        {
            _logger.LogError(e, "GTFS static refresh failed");
            // A bare throw rethrows the same exception with its stack, and the finally block still
            // runs before the method exits.
            throw;
        }
        finally
        {
            FinishRefresh();
        }
    }

    /// <summary>
    /// Wait(0) returns false at once when another refresh holds the semaphore, so a second caller
    /// is refused rather than queued. On success the completion source is swapped before returning,
    /// so WaitUntilReadyAsync calls made from then on wait for this refresh.
    /// </summary>
    public bool TryStartRefresh()
    {
        if (!_semaphore.Wait(0))
        {
            return false;
        }

        StartRefresh();
        return true;
    }

    /// <summary>
    /// TrySetResult, unlike SetResult, does not throw if the source is already complete, such as
    /// the initial one. RunContinuationsAsynchronously makes waiting callers resume elsewhere
    /// rather than inside this lock. The semaphore is released last, so a new TryStartRefresh
    /// cannot swap in a fresh source before this one completes.
    /// </summary>
    public void FinishRefresh()
    {
        lock (_refreshLock)
        {
            _staticAvailable.TrySetResult();
        }
        
        _semaphore.Release();
    }

	/// <summary>
	/// Reads the current source once. A completed task gives the default ValueTask with no
	/// allocation; otherwise WaitAsync ties the wait to the token, so cancelling ends only this
	/// caller's wait, not the refresh. A caller that read the source before TryStartRefresh swapped
	/// it holds the old, completed one and does not wait.
	/// </summary>
	public ValueTask WaitUntilReadyAsync(CancellationToken cancellationToken = default)
	{
        var task = _staticAvailable.Task;
        return task.IsCompletedSuccessfully ? ValueTask.CompletedTask : new ValueTask(task.WaitAsync(cancellationToken));
	}

    public async Task UpdateAgenciesAsync()
    {
        await using var repo = _dataReadContextFactory.Create(nameof(UpdateAgenciesAsync));
        
        var stopwatch = Stopwatch.StartNew();
        // Grouping on Id keeps one row per agency id, so ToDictionaryAsync does not throw on
        // duplicate keys. The query sets no order, so which duplicate survives is not fixed here.
        var agencies = await repo.Agencies.AsNoTracking().GroupBy(x => x.Id).Select(x => x.First()).ToDictionaryAsync(a => a.Id);
        Volatile.Write(ref _agenciesById, agencies.ToFrozenDictionary());
        stopwatch.Stop();
        
        _logger.LogDebug("Agencies built in {ElapsedMilliseconds} ms", stopwatch.ElapsedMilliseconds);
        LogMemory("Agencies");
    }

    public async Task UpdateRoutesAsync(IDictionary<string, string> rules, bool useNdov = false)
    {
        await using var repo = _dataReadContextFactory.Create(nameof(UpdateRoutesAsync));
        
        var stopwatch = Stopwatch.StartNew();
        // With useNdov the database matching step finishes on this context before the route
        // lookups below are read.
        if (useNdov)
        {
            await repo.RunMatchNdovLines();
        }
        // ToDictionaryAsync throws on a duplicate route id, which fails the whole refresh. Each
        // route is copied through ConstructRoute to add its normalized long name.
        var routes = await repo.Routes.AsNoTracking()
            .ToDictionaryAsync(r => r.Id, ConstructRoute(rules));
        // The forward and reverse NDOV route lookups are read after the matching step and
        // published right after the routes.
        var routeIdsByNdovPlanningNumber = await repo.LoadNdovRouteLookupAsync();
        var ndovPlanningNumberByRouteId = await repo.LoadNdovRouteReverseLookupAsync();
        Volatile.Write(ref _routesById, routes.ToFrozenDictionary());
        Volatile.Write(ref _routeIdsByNdovPlanningNumber, routeIdsByNdovPlanningNumber.ToFrozenDictionary());
        Volatile.Write(ref _ndovPlanningNumberByRouteId, ndovPlanningNumberByRouteId.ToFrozenDictionary());
        stopwatch.Stop();
        
        _logger.LogDebug("Routes built in {ElapsedMilliseconds} ms", stopwatch.ElapsedMilliseconds);
        LogMemory("Routes");
    }

    public async Task UpdateStopsAsync(IDictionary<string, string> rules, bool useNdov = false)
    {
        await using var repo = _dataReadContextFactory.Create(nameof(UpdateStopsAsync));
        
        var stopwatch = Stopwatch.StartNew();
        if (useNdov)
        {
            await repo.RunMatchNdovStops();
        }
        var byId = new Dictionary<string, StopDto>();
        var byPk = new Dictionary<long, StopDto>();
        // Rows stream one at a time, and the indexers let a later row with the same Id or StopPk
        // replace an earlier one instead of throwing.
        await foreach (var s in repo.Stops.AsNoTracking().AsAsyncEnumerable())
        {
            var stop = ConstructStop(rules).Invoke(s);
            byId[s.Id] = stop;
            byPk[s.StopPk] = stop;
        }
        // Parents are resolved once every row is in, from the table being built.
        foreach (var stop in byPk.Values)
        {
            // ParentStop points at the new objects in byId, not at stops from the previous
            // snapshot. A platform streamed before its station still gets that station, since the
            // station is in byId by now. Only one level is linked per stop; the parent's own
            // ParentStop is set on its own turn in this loop.
            stop.ParentStop = FindParentStop(stop, byId);
        }

        Volatile.Write(ref _stopsById, byId.ToFrozenDictionary());
        Volatile.Write(ref _stopsByPk, byPk.ToFrozenDictionary());
        stopwatch.Stop();
        
        _logger.LogDebug("Stops built in {ElapsedMilliseconds} ms", stopwatch.ElapsedMilliseconds);
        LogMemory("Stops");
    }

    public async Task UpdateTripsAsync(IDictionary<string, string> rules)
    {
        await using var repo = _dataReadContextFactory.Create(nameof(UpdateTripsAsync));
        
        var stopwatch = Stopwatch.StartNew();
        var tripById = new Dictionary<string, TripDto>();
        var shapeIdByTripPk = new Dictionary<long, string>();
        // A later row with the same Id overwrites an earlier one. shapeIdByTripPk keeps the raw
        // ShapeId, possibly null, keyed by TripPk for UpdateShapesAsync to join on.
        await foreach (var t in repo.Trips.AsNoTracking().AsAsyncEnumerable())
        {
            tripById[t.Id] = ConstructTrip(rules).Invoke(t);
            shapeIdByTripPk[t.TripPk] = t.ShapeId;
        }
        
        Volatile.Write(ref _tripsById, tripById.ToFrozenDictionary());
        Volatile.Write(ref _shapeIdByTripPk, shapeIdByTripPk.ToFrozenDictionary());
        stopwatch.Stop();
        
        _logger.LogDebug("Trips built in {ElapsedMilliseconds} ms", stopwatch.ElapsedMilliseconds);
        LogMemory("Trips");
    }

    public async Task UpdateShapesAsync()
    {
        await using var repo = _dataReadContextFactory.Create(nameof(UpdateShapesAsync));
        
        var stopwatch = Stopwatch.StartNew();
        var byId = new Dictionary<string, ShapePoint[]>();
        var shapePkById = new Dictionary<string, long>();
        string? currentShapeId = null;
        long currentShapePk = 0;
        List<ShapePoint>? currentPoints = null;

        // Ordering by Id then Sequence makes each shape's points arrive together and in sequence
        // order, which the change-of-Id grouping relies on. For rows (A,1),(A,2),(B,1), reaching B
        // stores A with two points, and B is stored after the loop.
        await foreach (var shape in repo.Shapes.AsNoTracking().OrderBy(x => x.Id).ThenBy(x => x.Sequence).AsAsyncEnumerable())
        {
            if (currentShapeId != shape.Id)
            {
                // Skipped on the very first row, when nothing has been collected yet.
                if (currentShapeId != null)
                {
                    byId[currentShapeId] = currentPoints!.ToArray();
                    shapePkById[currentShapeId] = currentShapePk;
                }
                
                currentShapeId = shape.Id;
                // The ShapePk recorded for a shape is the one on its first row.
                currentShapePk = shape.ShapePk;
                currentPoints = new List<ShapePoint>(64);
            }
            
            currentPoints!.Add(new ShapePoint(shape.Latitude, shape.Longitude, shape.DistanceTravelled));
        }
        
        // Stores the last shape, since no later row with another id flushes it. With no rows at
        // all, currentShapeId stays null and both maps stay empty.
        if (currentShapeId != null)
        {
            byId[currentShapeId] = currentPoints!.ToArray();
            shapePkById[currentShapeId] = currentShapePk;
        }

        //We build the new frozen dictionary in a new instance to set the atomically with a Volatile.Write
        var shapesByTripPk = new Dictionary<long, ShapePoint[]>(_shapeIdByTripPk.Count);
        // Trips with no ShapeId, or with an id that has no points, are left out, and trips sharing
        // a shape share the same point array.
        foreach (var (tripPk, shapeId) in _shapeIdByTripPk)
        {
            if (shapeId is null)
            {
                continue;
            }

            if (byId.TryGetValue(shapeId, out var shapePoints))
            {
                shapesByTripPk[tripPk] = shapePoints;
            }
        }
        
        Volatile.Write(ref _shapePkById, shapePkById.ToFrozenDictionary());
        Volatile.Write(ref _shapesByTripPk, shapesByTripPk.ToFrozenDictionary());
        stopwatch.Stop();
        
        _logger.LogDebug("Shapes built in {ElapsedMilliseconds} ms", stopwatch.ElapsedMilliseconds);
        LogMemory("Shapes");
    }

    public async Task UpdateTripEndpointsAsync()
    {
        await using var repo = _dataReadContextFactory.Create(nameof(UpdateTripEndpointsAsync));
        
        var stopwatch = Stopwatch.StartNew();
        // Keyed by TripPk; a duplicate TripPk makes ToDictionaryAsync throw and fails the refresh.
        Volatile.Write(ref _tripEndpointsByTripPk, (await repo.TripEndpoints.AsNoTracking().ToDictionaryAsync(x => x.TripPk)).ToFrozenDictionary());
        stopwatch.Stop();
        
        _logger.LogDebug("TripEndpoints built in {ElapsedMilliseconds} ms", stopwatch.ElapsedMilliseconds);
        LogMemory("TripEndpoints");
    }

    public async Task UpdateServicePksAsync()
    {
        await using var repo = _dataReadContextFactory.Create(nameof(UpdateServicePksAsync));
        
        var stopwatch = Stopwatch.StartNew();
        var servicePkById = await repo.Calendars.AsNoTracking().ToDictionaryAsync(c => c.ServiceId, c => c.Id);
        // The fallback runs only when the Calendars table has no rows at all. While any calendar
        // exists, a service found only in CalendarDates gets no entry here. In the fallback each
        // service takes the Id of the first row in its group, and this query sets no order.
        if (servicePkById.Count == 0)
        {
            servicePkById = await repo.CalendarDates.AsNoTracking().GroupBy(c => c.ServiceId).ToDictionaryAsync(c => c.Key, c => c.First().Id);
        }

        Volatile.Write(ref _servicePks, servicePkById.ToFrozenDictionary());
        stopwatch.Stop();
        
        _logger.LogDebug("Service Pks built in {ElapsedMilliseconds} ms", stopwatch.ElapsedMilliseconds);
        LogMemory("Service Pks");
    }

    public async Task UpdateCalendarPksAsync()
    {
        await using var repo = _dataReadContextFactory.Create(nameof(UpdateCalendarPksAsync));
        
        var stopwatch = Stopwatch.StartNew();
        // Same query as the first step of UpdateServicePksAsync but without its fallback, so an
        // empty Calendars table leaves this map empty.
        var calendarPks = await repo.Calendars.AsNoTracking().ToDictionaryAsync(c => c.ServiceId, c => c.Id);

        Volatile.Write(ref _calendarPks, calendarPks.ToFrozenDictionary());
        stopwatch.Stop();
        
        _logger.LogDebug("Calendar Pks built in {ElapsedMilliseconds} ms", stopwatch.ElapsedMilliseconds);
        LogMemory("Calendar Pks");
    }

    public async Task UpdateCalendarsAsync()
    {
        await using var repo = _dataReadContextFactory.Create(nameof(UpdateCalendarsAsync));
        
        var stopwatch = Stopwatch.StartNew();
        var calendarsByServiceId = await repo.Calendars.AsNoTracking()
            .ToDictionaryAsync(c => c.ServiceId);
        // All exception rows of a service are kept in one array, which IsServiceActiveOnDate scans
        // for the date it is asked about.
        var calendarDatesByServiceId = await repo.CalendarDates.AsNoTracking()
            .GroupBy(c => c.ServiceId)
            .ToDictionaryAsync(c => c.Key, c => c.ToArray());
        Volatile.Write(ref _calendarsByServiceId, calendarsByServiceId.ToFrozenDictionary());
        Volatile.Write(ref _calendarDatesByServiceId, calendarDatesByServiceId.ToFrozenDictionary());
        stopwatch.Stop();
        
        _logger.LogDebug("Calendars built in {ElapsedMilliseconds} ms", stopwatch.ElapsedMilliseconds);
        LogMemory("Calendars");
    }

    public async Task UpdateTransfersAsync()
    {
        await using var repo = _dataReadContextFactory.Create(nameof(UpdateTransfersAsync));
        
        var stopwatch = Stopwatch.StartNew();
        // Grouped by origin stop id, so a stop with no outgoing transfers has no key rather than
        // an empty array.
        var transfersByFromStopId = await repo.Transfers.AsNoTracking()
            .GroupBy(x => x.FromStopId)
            .ToDictionaryAsync(c => c.Key, c => c.ToArray());
        Volatile.Write(ref _transfersByFromStopId, transfersByFromStopId.ToFrozenDictionary());
        stopwatch.Stop();
        
        _logger.LogDebug("Transfers built in {ElapsedMilliseconds} ms", stopwatch.ElapsedMilliseconds);
        LogMemory("Transfers");
    }

    public async Task UpdateNdovStopMappingAsync()
    {
        await using var repo = _dataReadContextFactory.Create(nameof(UpdateNdovStopMappingAsync));

        var stopwatch = Stopwatch.StartNew();
        // The two directions are read separately and published one after the other, so for a
        // moment a reader may see the new forward table with the old reverse one.
        var byCode = await repo.LoadNdovStopLookupAsync();
        var reverse = await repo.LoadNdovStopReverseLookupAsync();

        Volatile.Write(ref _stopIdByNdovStopCode, byCode.ToFrozenDictionary());
        Volatile.Write(ref _ndovStopCodesByStopId, reverse.ToFrozenDictionary());

        stopwatch.Stop();
        _logger.LogDebug("NdovStopMapping built in {ElapsedMilliseconds} ms", stopwatch.ElapsedMilliseconds);
        LogMemory("NdovStopMapping");
    }

    public void BuildTimezoneInfoByAgencyId()
    {
        var stopwatch = Stopwatch.StartNew();
        var timezoneCache = new Dictionary<string, TimeZoneInfo>();
        // Agencies with a blank timezone get no entry. The cache converts each distinct timezone
        // name once, so two agencies both on Europe/Amsterdam cause one TZConvert call and share
        // the TimeZoneInfo. TZConvert throws for a name it cannot resolve, which fails the
        // refresh.
        var timeZoneInfoByAgencyId = _agenciesById.Values
            .Where(a => !string.IsNullOrWhiteSpace(a.Timezone))
            .ToFrozenDictionary(a => a.Id, a =>
                timezoneCache.TryGetValue(a.Timezone, out var timeZone) ? timeZone : timezoneCache[a.Timezone] = TZConvert.GetTimeZoneInfo(a.Timezone));
        Volatile.Write(ref _timeZoneInfoByAgencyId, timeZoneInfoByAgencyId);
        stopwatch.Stop();
        
        _logger.LogDebug("Timezone Info built in {ElapsedMilliseconds} ms", stopwatch.ElapsedMilliseconds);
        LogMemory("Timezone info");
    }

    public void BuildTripInfo(IDictionary<string, string> rules)
    {
        var byTripPk = new Dictionary<long, TripInfo>(_tripsById.Count);
        var byRouteId = new Dictionary<string, List<TripInfo>>(_routesById.Count);

        var stopwatch = Stopwatch.StartNew();
        foreach (var trip in _tripsById.Values)
        {
            // Trips without an endpoint row get no trip info in either map.
            if (!_tripEndpointsByTripPk.TryGetValue(trip.TripPk, out var tripEndpoint))
            {
                continue;
            }

            // These indexers throw KeyNotFoundException if the trip's route or either endpoint
            // stop is missing from the newly loaded tables, which fails the refresh.
            var route = _routesById[trip.RouteId];
            var firstStop = _stopsByPk[tripEndpoint.FirstStopPk];
            var lastStop = _stopsByPk[tripEndpoint.LastStopPk];
            
            var tripInfo = new TripInfo
            {
                FirstStopPk = firstStop.StopPk,
                FirstStopSequence = tripEndpoint.FirstStopSequence,
                FirstDepartureTime = tripEndpoint.FirstDepartureTime,
                FirstDepartureSeconds = tripEndpoint.FirstDepartureSeconds,
                LastStopPk = lastStop.StopPk,
                LastStopSequence = tripEndpoint.LastStopSequence,
                LastArrivalTime = tripEndpoint.LastArrivalTime,
                LastArrivalSeconds = tripEndpoint.LastArrivalSeconds,
                Route = route,
                Trip = trip
            };
            byTripPk.Add(trip.TripPk, tripInfo);

            // Collects a list per route id as trips are met; each list is copied to an array below
            // for the frozen table.
            if (!byRouteId.TryGetValue(route.Id, out var routeInfos))
            {
                routeInfos = [];
                byRouteId.Add(route.Id, routeInfos);
            }
            
            routeInfos.Add(tripInfo);
        }
        
        var byRouteIdFrozen = new Dictionary<string, TripInfo[]>(byRouteId.Count);
        foreach (var (id, infos) in byRouteId)
        {
            byRouteIdFrozen.Add(id, infos.ToArray());
        }
        
        Volatile.Write(ref _tripInfoByTripPk, byTripPk.ToFrozenDictionary());
        Volatile.Write(ref _tripInfoByRouteId, byRouteIdFrozen.ToFrozenDictionary());
        stopwatch.Stop();
        
        _logger.LogDebug("Trip info built in {ElapsedMilliseconds} ms", stopwatch.ElapsedMilliseconds);
        LogMemory("Trip info");
    }

    public async Task BuildStopInfoAsync(IDictionary<string, string> rules)
    {
        await using var repo = _dataReadContextFactory.Create(nameof(BuildStopInfoAsync));
        
        var stopwatch = Stopwatch.StartNew();
        // Sorting by TripId then StopSequence keeps each trip's stop times together and in order,
        // so the loop can cut a new array whenever the trip changes. Only the listed columns are
        // fetched.
        var stopTimes = repo.StopTimes.AsNoTracking().OrderBy(x => x.TripId).ThenBy(x => x.StopSequence).Select(x =>
            new
            {
                x.TripId, x.StopPk, x.StopSequence, x.ArrivalTime, x.DepartureTime, x.ShapeDistTravelled, x.StopHeadsign,
                x.ArrivalSeconds, x.DepartureSeconds
            });
        long? currentlyProcessing = null;
        List<StopInfo>? currentStopInfoList = null;
        var stopInfoByTripPk = new Dictionary<long, StopInfo[]>(_tripsById.Count);
        await foreach (var stopTime in stopTimes.AsAsyncEnumerable())
        {
            // Throws if a stop time names a trip id absent from the trips loaded in this refresh.
            var currentTripPk = _tripsById[stopTime.TripId].TripPk;
            // For stop times of trips A, A, B, A is stored with two entries when B begins, and B
            // is stored after the loop. Each array stays in StopSequence order, and its positions
            // become the StopIndex values in BuildScheduledDepartures.
            if (currentlyProcessing != currentTripPk)
            {
                if (currentStopInfoList != null)
                {
                    stopInfoByTripPk[currentlyProcessing!.Value] = currentStopInfoList.ToArray();
                }
                
                currentlyProcessing = currentTripPk;
                currentStopInfoList = [];
            }

            var stopInfo = new StopInfo
            {
                StopSequence = stopTime.StopSequence,
                StopPk = stopTime.StopPk,
                ShapeDistTravelled = stopTime.ShapeDistTravelled,
                ArrivalSeconds = stopTime.ArrivalSeconds,
                DepartureSeconds = stopTime.DepartureSeconds
            };
            currentStopInfoList!.Add(stopInfo);
        }
        // Flushes the last trip; with no stop times nothing is stored and the table is empty.
        if (currentStopInfoList != null)
        {
            stopInfoByTripPk[currentlyProcessing!.Value] = currentStopInfoList.ToArray();
        }
        Volatile.Write(ref _stopInfoByTripPk, stopInfoByTripPk.ToFrozenDictionary());
        stopwatch.Stop();
        
        _logger.LogDebug("Stop info built in {ElapsedMilliseconds} ms", stopwatch.ElapsedMilliseconds);
        LogMemory("Stop info");
    }

    /// <summary>
    /// Builds per-stop departure lists from the stop info and trip info tables in three passes:
    /// count, fill, then sort.
    /// </summary>
    public void BuildScheduledDepartures()
    {
        var stopwatch = Stopwatch.StartNew();
        // Counting visits per stop first lets each departure array be made at its exact size. For
        // trip T1 visiting S1 then S2 and trip T2 visiting S2, the counts are S1:1 and S2:2.
        var countByStop = new Dictionary<long, int>();
        foreach (var stopInfos in _stopInfoByTripPk.Values)
        {
            foreach (var stopInfo in stopInfos)
            {
                if (countByStop.TryGetValue(stopInfo.StopPk, out var count))
                {
                    countByStop[stopInfo.StopPk] = count + 1;
                }
                else
                {
                    countByStop.Add(stopInfo.StopPk, 1);
                }
            }
        }

        var byStop = new Dictionary<long, ScheduledDeparture[]>(countByStop.Count);
        foreach (var (stopPk, count) in countByStop)
        {
            byStop[stopPk] = new ScheduledDeparture[count];
        }

        // indexByStop is a per-stop write cursor that GetValueOrDefault starts at 0 and each write
        // moves on. S2 is filled at slot 0 by one trip and slot 1 by the other, so every slot ends
        // up filled.
        var indexByStop = new Dictionary<long, int>(countByStop.Count);
        foreach (var (tripPk, stopInfos) in _stopInfoByTripPk)
        {
            // Throws if a trip has stop info but no trip info, for instance because BuildTripInfo
            // skipped it for lacking an endpoint row.
            var tripInfo = _tripInfoByTripPk[tripPk];
            for (var i = 0; i < stopInfos.Length; i++)
            {
                var stopInfo = stopInfos[i];
                var departures = byStop[stopInfo.StopPk];
                var stopIndex = indexByStop.GetValueOrDefault(stopInfo.StopPk);
                // StopIndex is the position of this stop within the trip's StopInfo array, not
                // within the departure array.
                departures[stopIndex] = new ScheduledDeparture
                {
                    TripInfo = tripInfo,
                    StopIndex = i,
                    DepartureSeconds = stopInfo.DepartureSeconds,
                };
                indexByStop[stopInfo.StopPk] = stopIndex + 1;
            }
        }

        foreach (var departures in byStop.Values)
        {
            // Each stop's departures end up in ascending DepartureSeconds. Array.Sort is not
            // stable, so departures with equal seconds keep no set order.
            Array.Sort(departures, (a, b) => a.DepartureSeconds.CompareTo(b.DepartureSeconds));
        }

        Volatile.Write(ref _scheduledDeparturesByStopPk, byStop.ToFrozenDictionary());
        stopwatch.Stop();
        
        _logger.LogDebug("Scheduled departures built it {elapsed} ms", stopwatch.ElapsedMilliseconds);
        LogMemory("Scheduled departures");
    }

    /// <summary>
    /// Not cached: each call opens a new context and queries the database.
    /// </summary>
    public async Task<IList<string>> GetActiveRouteIdsForLineAsync(string linePlanningNumber)
    {
        await using var repo = _dataReadContextFactory.Create(nameof(GetActiveRouteIdsForLineAsync));
        return await repo.GetActiveRouteIdsForLineAsync(linePlanningNumber);
    }

    /// <summary>
    /// The calendar gives the base answer: the date must lie between StartDate and EndDate
    /// inclusive, and then the weekday flag decides. The first exception row for that exact date
    /// overrides it, with "Added" meaning active and any other type inactive. For a Monday-only
    /// calendar, a Monday with a non-"Added" exception returns false and a Sunday with an "Added"
    /// exception returns true. With neither a calendar nor an exception, the result is false.
    /// </summary>
    public bool IsServiceActiveOnDate(string serviceId, DateOnly date)
    {
        var isActive = false;
        if (_calendarsByServiceId.TryGetValue(serviceId, out var calendar) &&
            date >= calendar.StartDate &&
            date <= calendar.EndDate)
        {
            isActive = date.DayOfWeek switch
            {
                DayOfWeek.Monday => calendar.Monday,
                DayOfWeek.Tuesday => calendar.Tuesday,
                DayOfWeek.Wednesday => calendar.Wednesday,
                DayOfWeek.Thursday => calendar.Thursday,
                DayOfWeek.Friday => calendar.Friday,
                DayOfWeek.Saturday => calendar.Saturday,
                DayOfWeek.Sunday => calendar.Sunday,
                _ => false
            };
        }

        if (_calendarDatesByServiceId.TryGetValue(serviceId, out var exceptions))
        {
            foreach (var exception in exceptions)
            {
                if (exception.Date != date)
                {
                    continue;
                }

                isActive = exception.ExceptionType == "Added";
                break;
            }
        }

        return isActive;
    }

	/// <summary>
	/// Returns a copy of the route with the same fields plus NormalizedLongName, made by the
	/// Normalize extension with the refresh rules and the operator's ModifyStopName setting.
	/// </summary>
	private Func<RouteDto, RouteDto> ConstructRoute(IDictionary<string, string> rules)
	{
		return r => new RouteDto
		{
			CreateDate = r.CreateDate,
			LastUpdate = r.LastUpdate,
			Id = r.Id,
			AgencyId = r.AgencyId,
			AgencyPk = r.AgencyPk,
			ShortName = r.ShortName,
			LongName = r.LongName,
			Description = r.Description,
			Shortcut = r.Shortcut,
			Color = r.Color,
			TextColor = r.TextColor,
			Type = r.Type,
			Url = r.Url,
			RoutePk = r.RoutePk,
			NormalizedLongName = r.LongName.Normalize(rules, _operatorSettings.ModifyStopName)
		};
	}
	
	/// <summary>
	/// Copies the stop and fills the three normalized names. TtsName and ParentStation are
	/// normalized only when present; otherwise their normalized forms stay null. ParentStop is not
	/// set here, since UpdateStopsAsync fills it after all rows are read.
	/// </summary>
	private Func<StopDto, StopDto> ConstructStop(IDictionary<string, string> rules)
	{
		return s =>
		{
			return new StopDto
			{
				CreateDate = s.CreateDate,
				LastUpdate = s.LastUpdate,
				Id = s.Id,
				StopPk = s.StopPk,
				Name = s.Name,
				TtsName = s.TtsName,
				Code = s.Code,
				Description = s.Description,
				Latitude = s.Latitude,
				LevelId = s.LevelId,
				LocationType = s.LocationType,
				Longitude = s.Longitude,
				ParentStation = s.ParentStation,
				PlatformCode = s.PlatformCode,
				Timezone = s.Timezone,
				Url = s.Url,
				WheelchairBoarding = s.WheelchairBoarding,
				Zone = s.Zone,
				NormalizedName = s.Name.Normalize(rules, _operatorSettings.ModifyStopName),
				NormalizedTtsName = s.TtsName?.Normalize(rules, _operatorSettings.ModifyStopName),
				NormalizedParentStation = s.ParentStation?.Normalize(rules, _operatorSettings.ModifyStopName),
			};
		};
	}

    /// <summary>
    /// A parent id that matches no stop in the table also gives null.
    /// </summary>
    private StopDto? FindParentStop(StopDto stop, Dictionary<string, StopDto> stopsById)
    {
        StopDto? parentStop = null;
		// Blank parent ids give no parent.
		if (!string.IsNullOrWhiteSpace(stop.ParentStation))
		{
			stopsById.TryGetValue(stop.ParentStation, out parentStop);
		}
		return parentStop;
    }

	/// <summary>
	/// Copies the trip and adds NormalizedHeadsign, which stays null when Headsign is null.
	/// </summary>
	private Func<TripDto, TripDto> ConstructTrip(IDictionary<string, string> rules)
	{
		return t => new TripDto
		{
			CreateDate = t.CreateDate,
			LastUpdate = t.LastUpdate,
			Id = t.Id,
			TripPk = t.TripPk,
			AccessibilityType = t.AccessibilityType,
			BlockId = t.BlockId,
			Direction = t.Direction,
			Headsign = t.Headsign,
			RouteId = t.RouteId,
			RoutePk = t.RoutePk,
			ServiceId = t.ServiceId,
			ServicePk = t.ServicePk,
			ShapeId = t.ShapeId,
			ShapePk = t.ShapePk,
			ShortName = t.ShortName,
			BikesAllowed = t.BikesAllowed,
			NormalizedHeadsign = t.Headsign?.Normalize(rules, _operatorSettings.ModifyStopName)
		};
	}

	/// <summary>
	/// Called only from TryStartRefresh after the semaphore is taken. The new source is unfinished,
	/// so WaitUntilReadyAsync callers from this point wait until FinishRefresh completes it.
	/// </summary>
	private void StartRefresh()
	{
		lock (_refreshLock)
		{
			_staticAvailable = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
		}
	}

    /// <summary>
    /// Used only for the initial state, so the store reports itself ready before any refresh.
    /// </summary>
    private static TaskCompletionSource CreateCompletedRefreshTcs()
    {
        var tcs = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        tcs.SetResult();
        return tcs;
    }
    
    private void LogMemory(string stage)
    {
        // GetTotalMemory(false) reports the managed heap without forcing a collection. Bytes are
        // divided by 1024 twice, so 52,428,800 bytes logs as 50 MB.
        var allocated = GC.GetTotalMemory(false) / 1024d / 1024d;

        // The stage name is left-aligned in 30 characters and the size formatted with N0, so log
        // lines line up and show no decimals.
        _logger.LogInformation("{Stage} Managed Memory: {Managed} MB", $"{stage,-30}", $"{allocated:N0}");
    }
}
