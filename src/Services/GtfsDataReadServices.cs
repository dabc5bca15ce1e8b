/*
 * Reads GTFS schedule, stop, route, shape and realtime data, and turns repository rows into domain
 * objects. Each public method opens its own read context from the factory and disposes it before
 * returning, and many of them log how long the query took. Stop monitoring rows for a vehicle go
 * through CheckStopsMonitoringConnectionAsync, which adds scheduled stops missing from the
 * realtime rows, flags detours and repairs arrival times, and then through FetchStopDistanceAsync,
 * which sets the remaining distance along the trip shape. The static TripState remembers each
 * vehicle's last row across calls and instances, and three injected caches keyed by trip key hold
 * stop times, shape points and stop info. Stop names are normalized and cached per rules
 * dictionary.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using Prireto.Common.Core;
using Prireto.Common.Core.Extensions;
using Prireto.Common.Core.Model.Pagination;
using Prireto.Common.Core.Utils;
using Prireto.Integration.GTFS.DataAccess.Domain;
using Prireto.Integration.GTFS.DataAccess.Interfaces;
using Prireto.Integration.GTFS.DataAccess.PostgreSQL.AppCode;
using Prireto.Integration.GTFS.DataAccess.PostgreSQL.AppCode.Builder;
using Prireto.Integration.GTFS.DataAccess.PostgreSQL.Extensions;
using Prireto.Integration.GTFS.DataAccess.PostgreSQL.Interfaces;
using Prireto.Integration.GTFS.Domain;
using Prireto.Integration.GTFS.Domain.API;
using Prireto.Integration.GTFS.Entities.Enumerations;
using Prireto.Integration.GTFS.Interfaces;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;

namespace Prireto.Integration.GTFS.DataAccess.PostgreSQL.Services;

/// <summary>
/// Implements IGtfsDataReadServices on top of GTFSDataReadServicesBase, which supplies
/// DataReadContextFactory. Every method that touches the database creates a fresh context, so calls
/// share no tracked entities and only the caches and TripState carry data from one call to the
/// next.
/// </summary>
public class GtfsDataReadServices :
    GTFSDataReadServicesBase,
    IGtfsDataReadServices
{
    /// <summary>
    /// The data is keyed by vehicle label, holds the last stop row seen for each vehicle, and is
    /// shared across instances.
    /// </summary>
    private static readonly ConcurrentDictionary<string, StopMonitoringDto> TripState = new();
    /// <summary>
    /// Stop times of a trip in StopSequence order, keyed by trip key.
    /// CheckStopsMonitoringConnectionAsync and AddMissingStopsAsync fill it with the same query, so
    /// an entry loaded by one is reused by the other. Both callers only read the cached list and
    /// never change it.
    /// </summary>
    private GtfsDataCache<long, List<StopTimeCacheItem>> _stopTimeCache;
    /// <summary>
    /// Shape points per trip key, filled by LoadShapeInfoAsync and read again through that method
    /// by FetchStopDistanceAsync for each vehicle.
    /// </summary>
    private GtfsDataCache<long, IList<ShapeJourneyStopShape>> _shapeInfoCache;
    /// <summary>
    /// Stop info per trip key. The cached list is never handed out directly: LoadStopInfoAsync
    /// copies it before appending missing stops.
    /// </summary>
    private GtfsDataCache<long, IList<ShapeJourneyStopStop>> _stopInfoCache;
    private readonly ILogger<GtfsDataReadServices> _logger;
    private readonly GTFSOperatorSettings _operatorSettings;
    private readonly GTFSServicesSettings _servicesSettings;

    /// <summary>
    /// Per-rules cache of normalized stop names. ConditionalWeakTable compares keys by reference
    /// and keeps an entry only while its dictionary is alive, so two dictionaries with equal
    /// contents get separate caches, and a cache goes away once its rules dictionary is collected.
    /// </summary>
    private readonly ConditionalWeakTable<IDictionary<string, string>, ConcurrentDictionary<string, string>> _normalizedStopNameCache;

    public GtfsDataReadServices(IGTFSDataReadContextFactory dataReadContextFactory,
        IGTFSOperatorSettingsProvider gtfsOperatorSettingsProvider,
        IGTFSServicesSettingsProvider gtfsServicesSettingsProvider,
        GtfsDataCache<long, List<StopTimeCacheItem>> stopTimeCache,
        GtfsDataCache<long, IList<ShapeJourneyStopShape>> shapeInfoCache,
        GtfsDataCache<long, IList<ShapeJourneyStopStop>> stopInfoCache,
        ILoggerFactory loggerFactory) :
        base(dataReadContextFactory, loggerFactory)
    {
        // The caches come in by injection, so whoever registers them decides whether they are
        // shared with other instances.
        _stopTimeCache = stopTimeCache;
        _shapeInfoCache = shapeInfoCache;
        _stopInfoCache = stopInfoCache;
        _logger = loggerFactory.CreateLogger<GtfsDataReadServices>();
        // Both settings objects are read once here, so later changes in the providers do not reach
        // this instance.
        _operatorSettings = gtfsOperatorSettingsProvider.Get();
        _servicesSettings = gtfsServicesSettingsProvider.Get();
        // Each instance has its own name cache, unlike the static TripState.
        _normalizedStopNameCache = new ConditionalWeakTable<IDictionary<string, string>, ConcurrentDictionary<string, string>>();
    }

    #region trip info

    /// <inheritdoc/>
    public IList<TripInfoExt> LoadTripInfo(IList<string> tripIds)
    {
        // The using declaration disposes the context when the method returns, after the result is
        // materialized.
        using var repo = DataReadContextFactory.Create("LoadTripInfo");
        _logger.LogDebug("LoadTripInfo with TripIds: [{tripIds}]", tripIds.ToCsvString());
        var sw = new Stopwatch();
        sw.Start();

        // The stopwatch covers only the repository call, not the context creation.
        var result = repo.LoadTripInfo(tripIds);
        sw.Stop();

        _logger.LogInformation("LoadTripInfo with total data: [{count}] in [{executionTime}] ms", result.Count, sw.ElapsedMilliseconds);
        return result;
    }

    /// <inheritdoc/>
    public async Task<IList<VehiclePosition>> LoadVehiclePositionsAsync(string agencyId, string tripId, string vehicleLabel)
    {
        await using var repo = DataReadContextFactory.Create("LoadVehiclePositionsAsync");
        // The repository method takes vehicleLabel before tripId, so the two arguments are passed
        // in that order, not in this method's parameter order.
        return await repo.LoadVehiclePositionsAsync(agencyId, vehicleLabel, tripId);
    }
    #endregion

    #region Vehicle monitoring

    /// <inheritdoc/>
    public async Task<VehicleMonitoring> LoadVehicleMonitoringConnectionAsync(IDictionary<string, string> rules, string agencyId, string vehicleLabel)
    {
        // A null agency returns null without opening a context. An empty string is not caught here
        // and goes on to the query.
        if (agencyId is null) return null;

        await using var repo = DataReadContextFactory.Create("LoadVehicleMonitoringConnectionAsync");

        _logger.LogDebug("LoadVehicleMonitoringConnectionAsync with AgencyId: [{agencyId}], VehicleLabel: [{vehicleLabel}]", agencyId,
            vehicleLabel);
        var sw = new Stopwatch();
        sw.Start();

        // stopId is null, so rows for every stop of the agency and vehicle come back. The list is
        // passed by reference to the connection check, which may append rows to it and re-sort it.
        var stopMonitoringList = await repo.LoadStopMonitoringAsync(rules, agencyId, vehicleLabel, null, _operatorSettings.ModifyStopName, _operatorSettings.UseTtsStopName);

        // The gap filling relies on TripState, which is keyed by vehicle label, so it only runs
        // when a label is given.
        if (!string.IsNullOrWhiteSpace(vehicleLabel))
        {
            await CheckStopsMonitoringConnectionAsync(stopMonitoringList, vehicleLabel, rules);
        }

        // FetchStopDistanceAsync returns a new list grouped by vehicle, and the builder gets that
        // list, not the original.
        var stopMonitoringWithDistance = await FetchStopDistanceAsync(stopMonitoringList);

        var builder = new VehicleMonitoringBuilder(stopMonitoringWithDistance);
        var result = builder.Build();

        sw.Stop();

        // The logged count is taken after missing stops were appended, so it can be larger than
        // the number of rows the repository returned.
        _logger.LogDebug("LoadVehicleMonitoringConnectionAsync with total data: [{count}] in [{executionTime}] ms", stopMonitoringList.Count, sw.ElapsedMilliseconds);
        return result;
    }

    /// <inheritdoc/>
    public async Task<StopMonitoring> LoadStopMonitoringAsync(IDictionary<string, string> rules, string agencyId, string stopId, string vehicleLabel)
    {
        // A null agency returns null and opens no context. Other argument checks are left to the
        // repository.
        if (agencyId is null) return null;

        await using var repo = DataReadContextFactory.Create("LoadStopMonitoringAsync");

        _logger.LogDebug("LoadStopMonitoringAsync with AgencyId: [{agencyId}], StopId: [{stopId}], VehicleLabel: [{vehicleLabel}]", agencyId, stopId, vehicleLabel);
        var sw = new Stopwatch();
        sw.Start();

        // The open context is handed on, so DoLoadStopMonitoringAsync runs its main query on it,
        // while the stop-time cache fill inside the connection check opens its own.
        var result = await DoLoadStopMonitoringAsync(repo, rules, agencyId, vehicleLabel, stopId);
        sw.Stop();

        _logger.LogDebug("LoadStopMonitoringAsync in [{executionTime}] ms", sw.ElapsedMilliseconds);

        return result;
    }

    /// <summary>
    ///  This function is designed to load raw stop arrival information (like StopMonitoring, but not formatted) to generate a vehicle monitoring info(StopMonitoringDto to VehicleMonitoring to be used by the polylines) based on query parameters.
    /// </summary>
    /// <param name="rules"></param>
    /// <param name="agencyId"></param>
    /// <param name="vehicleLabel"></param>
    /// <param name="stopId"></param>
    /// <returns></returns>
    public async Task<IList<StopMonitoringDto>> LoadRawStopMonitoringAsync(IDictionary<string, string> rules, string agencyId = null, string stopId = null, string vehicleLabel = null)
    {
        // Every filter is optional, so with all of them null the repository decides how wide the
        // query is. This follows the same path as LoadVehicleMonitoringConnectionAsync but stops
        // before the builder.
        await using var repo = DataReadContextFactory.Create("LoadRawStopMonitoringAsync");
        var stopMonitoringList = await repo.LoadStopMonitoringAsync(rules, agencyId, vehicleLabel, stopId, _operatorSettings.ModifyStopName, _operatorSettings.UseTtsStopName);

        if (!string.IsNullOrWhiteSpace(vehicleLabel))
        {
            await CheckStopsMonitoringConnectionAsync(stopMonitoringList, vehicleLabel, rules);
        }
        // The result is the regrouped list from FetchStopDistanceAsync, or the original list
        // itself when it is empty.
        return await FetchStopDistanceAsync(stopMonitoringList);
    }

    public async Task<IReadOnlyList<StopMonitoringDto>> LoadStaticStopMonitoringAsync(IDictionary<string, string> rules, int limit)
    {
        await using var repo = DataReadContextFactory.Create("LoadStaticStopMonitoringAsync");
        // Only ModifyStopName is passed here. The TTS name setting that the realtime loaders use
        // is not.
        return await repo.LoadStaticStopMonitoringAsync(limit, rules,_operatorSettings.ModifyStopName);
    }

    /// <inheritdoc/>
    public async Task<IList<ShapePoint>> LoadNewShapesAsync(string tripId)
    {
        await using var repo = DataReadContextFactory.Create("LoadNewShapesAsync");
        // Points come back in shape sequence order with no distance, since the third ShapePoint
        // argument is null.
        return await repo.NewShapes
            .AsNoTracking()
            .Where(x => x.TripId == tripId)
            .OrderBy(x => x.Sequence)
            .Select(x => new ShapePoint(x.Latitude, x.Longitude, null))
            .ToListAsync();
    }
    #endregion

    #region Route info

    /// <inheritdoc/>
    public IList<ConnectionRoute> LoadConnectionRoutes(string routeId, string stopId, TimeSpan arrivalTime)
    {
        using var repo = DataReadContextFactory.Create("LoadConnectionRoutes");
        _logger.LogDebug("LoadConnectionRoutes with RouteId: [{routeId}], StopId: [{stopId}], ArrivalTime: [{arrivalTime}]", routeId, stopId, arrivalTime);
        var sw = new Stopwatch();
        sw.Start();

        // The synchronous variant blocks the calling thread for the whole query.
        var result = repo.LoadConnectionRoutes(routeId, stopId, arrivalTime);
        sw.Stop();

        _logger.LogDebug("LoadConnectionRoutes with total data [{count}] in [{executionTime}] ms", result.Count, sw.ElapsedMilliseconds);

        return result;
    }

    /// <inheritdoc/>
    public async Task<IList<ConnectionRoute>> LoadConnectionRoutesAsync(string routeId, string stopId, TimeSpan arrivalTime)
    {
        await using var repo = DataReadContextFactory.Create("LoadConnectionRoutesAsync");
        // This variant does no logging or timing, unlike the synchronous one.
        return await repo.LoadConnectionRoutesAsync(routeId, stopId, arrivalTime);
    }

    /// <inheritdoc/>
    public Route LoadRouteById(string routeId)
    {
        using var repo = DataReadContextFactory.Create("LoadRouteById");
        _logger.LogDebug("LoadRouteById  with RouteId: [{routeId}]", routeId);
        var sw = new Stopwatch();
        sw.Start();

        // When no route matches, the method returns null before the stopwatch is stopped, so
        // nothing is logged for a miss.
        var dto = repo.Routes.FirstOrDefault(x => x.Id == routeId);
        
        if (dto is null) return null;

        sw.Stop();
        _logger.LogDebug("LoadRouteById in [{executionTime}] ms", sw.ElapsedMilliseconds);
        return dto.ToRoute();
    }

    /// <inheritdoc/>
    public async Task<Route> LoadRouteByIdAsync(string routeId)
    {
        await using var repo = DataReadContextFactory.Create("LoadRouteByIdAsync");
        _logger.LogDebug("LoadRouteByIdAsync with RouteId: [{routeId}]", routeId);   
        var sw = new Stopwatch();
        sw.Start();

        // As in the synchronous version, a miss returns null and skips the timing log.
        var dto = await repo.Routes.FirstOrDefaultAsync(x => x.Id == routeId);
        if (dto is null) return null;

        sw.Stop();
        _logger.LogDebug("LoadRouteByIdAsync in [{executionTime}] ms", sw.ElapsedMilliseconds);

        return dto.ToRoute();
    }

    #endregion

    #region Stop info
    /// <inheritdoc/>
    public Stop LoadStopById(IDictionary<string, string> rules, string stopId)
    {
        using var repo = DataReadContextFactory.Create("LoadStopById");
        _logger.LogDebug("LoadStopById with StopId: [{stopId}]", stopId);
        var sw = new Stopwatch();
        sw.Start();

        // Stops are matched by exact Id. A missing stop gives null, and no timing log is written.
        var dto = repo.Stops.FirstOrDefault(x => x.Id == stopId);
        if (dto is null) return null;

        sw.Stop();

        _logger.LogDebug("LoadStopById in [{executionTime}] ms", sw.ElapsedMilliseconds);
        // This overload of ToStop gets only the rules, not the ModifyStopName setting that
        // LoadStopsAsync passes.
        return dto.ToStop(rules);
    }

    /// <inheritdoc/>
    public async Task<Stop> LoadStopByIdAsync(IDictionary<string, string> rules, string stopId)
    {
        await using var repo = DataReadContextFactory.Create("LoadStopByIdAsync");
        _logger.LogDebug("LoadStopByIdAsync with StopId: [{stopId}]", stopId);
        var sw = new Stopwatch();
        sw.Start();

        // A miss returns null without the timing log, as in the synchronous version.
        var dto = await repo.Stops.FirstOrDefaultAsync(x => x.Id == stopId);
        if (dto is null) return null;

        sw.Stop();

        _logger.LogDebug("LoadStopByIdAsync in [{executionTime}] ms", sw.ElapsedMilliseconds);

        return dto.ToStop(rules);
    }

    /// <inheritdoc/>
    public async Task<List<Stop>> LoadStopByTypeAsync(IDictionary<string, string> rules, StopType type)
    {
        await using var repo = DataReadContextFactory.Create("LoadStopByTypeAsync");
        _logger.LogDebug("LoadStopByTypeAsync with LocationType: [{location_type}]", type);

        var sw = new Stopwatch();
        sw.Start();

        // The filter is composed on IQueryable, so it runs in the database query, not in memory.
        IQueryable<StopDto> stopsQuery = repo.Stops;
        if (type == StopType.StopPoint)
        {
            // A stop point also matches rows where LocationType is null or empty, because those
            // have no explicit type, and rows stored as LocationType.Stop. Every other type needs
            // an exact match of the enum name, ignoring case.
            stopsQuery = stopsQuery.Where(x => x.LocationType == null || x.LocationType == "" || x.LocationType.ToLower() == nameof(LocationType.Stop).ToLower());
        }
        else
        {
            // type.ToString() gives the enum member name. A row therefore matches only when its
            // LocationType text equals that name without regard to case, and a null LocationType
            // never matches here.
            stopsQuery = stopsQuery.Where(x => x.LocationType != null && x.LocationType.ToLower() == type.ToString().ToLower());
        }

        // The rows are loaded first and mapped to Stop in memory afterwards, because ToStop needs
        // the rules dictionary.
        var stopDtos = await stopsQuery.ToListAsync();

        sw.Stop();
        _logger.LogDebug("LoadStopByTypeAsync in [{executionTime}] ms", sw.ElapsedMilliseconds);

        return stopDtos
            .Select(dto => dto.ToStop(rules))
            .ToList();
    }

    /// <inheritdoc/>
    public async Task<IList<Stop>> LoadStopsAsync(IDictionary<string, string> rules)
    {
        await using var repo = DataReadContextFactory.Create("LoadStopsAsync");
        // ToStop sits in the final projection, so EF Core runs it on the client for each loaded
        // row.
        return await repo.Stops.Select(x => x.ToStop(rules, _operatorSettings.ModifyStopName)).ToListAsync();
    }

    public async Task<PagedResult<Stop>> LoadStopsAsync(IDictionary<string, string> rules, DynamicFilterParams filterParams)
    {
        await using var repo = DataReadContextFactory.Create("LoadStopsAsync");
        // Filtering and sorting are built once, so the count and the page come from the same query
        // shape.
        var query = repo.Stops
            .ApplyFilters(filterParams.Filters)
            .ApplySorting(filterParams.Sorts);

        // The count runs before paging, so TotalCount is the number of all filtered rows, not just
        // those on this page. This costs a second round trip.
        var totalCount = await query.CountAsync();
        // Skip and Take come straight from the pagination settings. For example, Skip 20 with
        // PageSize 10 returns the rows in positions 21 to 30 of the sorted result.
        var stops = await query
            .Skip(filterParams.Pagination.Skip)
            .Take(filterParams.Pagination.PageSize)
            .Select(x => x.ToStop(rules, _operatorSettings.ModifyStopName))
            .ToListAsync();

        return new PagedResult<Stop> {
            Items = stops,
            TotalCount = totalCount,
            PageNumber = filterParams.Pagination.PageNumber,
            PageSize = filterParams.Pagination.PageSize
        };
    }
    public async Task<IList<Stop>> LoadTitleCaseStopsAsync(IDictionary<string, string> rules)
    {
        await using var repo = DataReadContextFactory.Create("LoadTitleCaseStopsAsync");
        _logger.LogDebug("LoadTitleCaseStopsAsync");

        var sw = Stopwatch.StartNew();

        // This passes true where the other loaders pass the ModifyStopName setting, so the stops
        // are mapped that way no matter how the operator setting is configured.
        var result = await repo.Stops.Select(x => x.ToStop(rules, true)).ToListAsync();

        sw.Stop();
        _logger.LogDebug("LoadTitleCaseStopsAsync in [{executionTime}] ms", sw.ElapsedMilliseconds);
        return result;
    }

    #endregion

    #region ServiceAlerts

    /// <inheritdoc/>
    public async Task<IList<ServiceAlert>> LoadServiceAlertsAsync(string routeId, string tripId, string stopId, string agencyId, string routeType, string cause, string effect)
    {
        await using var repo = DataReadContextFactory.Create("LoadServiceAlertsAsync");
        // The repository takes stopId before tripId, so those two arguments are passed in that
        // order.
        return await repo.LoadServiceAlertsAsync(routeId, stopId, tripId, agencyId, routeType, cause, effect);
    }
    #endregion

    /// <inheritdoc/>
    public async Task<IList<ShapeJourneyStopShape>> LoadShapeInfoAsync(long tripKey)
    {
        // The factory lambda runs only on a cache miss, and only then is a context opened.
        return await _shapeInfoCache.GetAsync(tripKey, async () =>
        {
            await using var repo = DataReadContextFactory.Create("LoadShapeInfoAsync");
            return await repo.LoadShapeInfoAsync(tripKey);
        });
    }

    /// <inheritdoc/>
    public async Task<IList<ShapeJourneyStopStop>> LoadStopInfoAsync(long tripKey, string vehicleLabel, IDictionary<string, string> rules, bool modifyStopName = false)
    {
        // The cached list is shared between calls, so AddMissingStopsAsync adds to a copy of it.
        // The key is only tripKey, so a different vehicleLabel, different rules or a different
        // modifyStopName reuse the first result.
        var stops = (await _stopInfoCache.GetAsync(tripKey, async () =>
        {
            // The cache key is the trip key alone, so the vehicleLabel, rules and modifyStopName
            // of whichever call fills the cache decide the content for every later call.
            await using var repo = DataReadContextFactory.Create("LoadStopInfoAsync");
            return await repo.LoadStopInfoAsync(tripKey, vehicleLabel, rules,modifyStopName);
        })).ToList();
        // AddMissingStopsAsync appends to this copy, so the cached list stays as the repository
        // returned it.
        await AddMissingStopsAsync(tripKey, rules, stops);
        return stops;
    }

    /// <inheritdoc/>
    public async Task<IList<RouteShape>> LoadRouteShapesAsync(IList<string> routeIds = null, IList<string> tripIds = null)
    {
        // A null routeIds or tripIds list means no filter on that field, which the log shows as
        // ALL.
        await using var repo = DataReadContextFactory.Create("LoadRouteShapesAsync");

        _logger.LogDebug(
            "LoadRouteShapesAsync with RouteIds: [{routeIds}], TripIds: [{tripIds}]",
            routeIds != null ? string.Join(", ", routeIds) : "ALL",
            tripIds != null ? string.Join(", ", tripIds) : "ALL"
        );

        var sw = new Stopwatch();
        sw.Start();

        // The returned count is the number of routes, as the log message states.
        var result = await repo.LoadRouteShapesAsync(routeIds, tripIds);

        sw.Stop();
        _logger.LogDebug(
            "LoadRouteShapesAsync completed in [{executionTime}] ms, [{count}] routes returned",
            sw.ElapsedMilliseconds,
            result.Count
        );

        return result;
    }

    public IList<Route> LoadRoutes()
    {
        using var repo = DataReadContextFactory.Create("LoadRoutes");
        // Every route is loaded first, and the ordering by Id and the mapping both happen in
        // memory.
        return repo.Routes.ToList().OrderByNumberFirst(x => x.Id).Select(x => x.ToRoute()).ToList();
    }

    /// <inheritdoc/>
    public async Task<IList<Route>> LoadRoutesAsync(string agencyId = null)
    {
        await using var repo = DataReadContextFactory.Create("LoadRoutesAsync");
        // A null or empty agencyId matches every route. Otherwise only routes with exactly that
        // AgencyId are returned.
        var routeDtos = await repo.Routes.Where(x => string.IsNullOrEmpty(agencyId) || x.AgencyId == agencyId).ToListAsync();
        return routeDtos.OrderByNumberFirst(x => x.Id).Select(x => x.ToRoute()).ToList();
    }

    #region RouteDestinations
    /// <inheritdoc/>
    public IList<RouteDestination> LoadRouteDestinations(IDictionary<string, string> rules, string routeId)
    {
        using var repo = DataReadContextFactory.Create("LoadRouteDestinations");
        _logger.LogDebug("LoadRouteDestinations with RouteId: [{routeId}]", routeId);

        var sw = new Stopwatch();
        sw.Start();

        // ModifyStopName decides how destination stop names are formatted in the repository.
        var result = repo.LoadRouteDestinations(routeId, rules, _operatorSettings.ModifyStopName);

        sw.Stop();
        _logger.LogDebug("LoadRouteDestinations with total data [{count}] in [{executionTime}] ms", result.Count, sw.ElapsedMilliseconds);

        // The result is ordered by StopId in memory after the query.
        return result.OrderByNumberFirst(x => x.StopId);
    }

    public async Task<IList<RouteDestination>> LoadRouteDestinationsAsync(IDictionary<string, string> rules, string routeId)
    {
        await using var repo = DataReadContextFactory.Create("LoadRouteDestinationsAsync");
        // This is the same as the synchronous version without logging.
        // LoadTripStopInfoByRouteAsync and LoadTripStopInfoByAllRouteAsync build on it.
        var result = await repo.LoadRouteDestinationsAsync(routeId, rules, _operatorSettings.ModifyStopName);
        return result.OrderByNumberFirst(x => x.StopId);
    }

    #endregion

    #region TripStopInfo
    /// <inheritdoc/>
    public IList<TripStopInfo> LoadTripStopInfo(IDictionary<string, string> rules, string tripId)
    {
        using var repo = DataReadContextFactory.Create("LoadTripStopInfo");
        _logger.LogDebug("LoadTripStopInfo with TripId: [{tripId}]", tripId);

        var sw = new Stopwatch();
        sw.Start();

        // Rows for a single trip, with stop names formatted by the rules and the ModifyStopName
        // setting.
        var result = repo.LoadTripStopInfo(tripId, rules, _operatorSettings.ModifyStopName);

        sw.Stop();
        _logger.LogDebug("LoadTripStopInfo with total data [{count}] in [{executionTime}] ms", result.Count, sw.ElapsedMilliseconds);

        return result.OrderByNumberFirst(x => x.StopId);
    }

    public async Task<IList<TripStopInfo>> LoadTripStopInfoAsync(IDictionary<string, string> rules, string tripId)
    {
        await using var repo = DataReadContextFactory.Create("LoadTripStopInfoAsync");
        var result = await repo.LoadTripStopInfoAsync(tripId, rules, _operatorSettings.ModifyStopName);
        // This is the same ordering as the synchronous variant, without the timing log.
        return result.OrderByNumberFirst(x => x.StopId);
    }
    #endregion
    #region TripStopInfoByRoute
    /// <inheritdoc/>
    public async Task<IList<RouteStop>> LoadTripStopInfoByRouteAsync(IDictionary<string, string> rules, string routeId)
    {
        // This context is created before the nested LoadRouteDestinationsAsync call, which opens
        // and disposes its own, so two contexts are open at the same time.
        await using var repo = DataReadContextFactory.Create("LoadTripStopInfoByRouteAsync");

        // Get trip ids for the route using existing method
        var destinations = await LoadRouteDestinationsAsync(rules, routeId);
        // One trip id per destination row. Duplicates are not removed before the repository call.
        var tripIds = destinations.Select(d => d.TripId).ToArray();

        // Fetch stops using optimized external method with one query
        var allStops = await repo.LoadTripStopInfoByRouteAsync(tripIds, rules, _operatorSettings.ModifyStopName);

        // Group by StopId in memory and take the first record from each group
        var result = allStops
            .GroupBy(x => x.StopId)
            .Select(g => g.OrderBy(s => s.StopId).First())
            .Select(first => new RouteStop
            {
                StopId = first.StopId,
                StopName = first.StopName,
                Direction = GetDirectionDescription(first.Direction ?? string.Empty)
            })
            .ToList();

        // After the merge there is one RouteStop per StopId, ordered by StopId.
        return result.OrderByNumberFirst(x => x.StopId);
    }

    /// <summary>
    /// Maps a direction name to the operator's configured text. For example, with
    /// OneDirectionDescription set to "Outbound", the value "OneDirection" becomes "Outbound". An
    /// empty setting or any other value returns the input unchanged, and callers pass an empty
    /// string in place of null.
    /// </summary>
    private string GetDirectionDescription(string direction)
    {
        // The match is exact and case-sensitive against the enum member names.
        return direction switch
        {
            nameof(TripStopInfoDirection.OneDirection) => string.IsNullOrEmpty(_operatorSettings.OneDirectionDescription) ? direction : _operatorSettings.OneDirectionDescription,
            nameof(TripStopInfoDirection.OppositeDirection) => string.IsNullOrEmpty(_operatorSettings.OppositeDirectionDescription) ? direction : _operatorSettings.OppositeDirectionDescription,
            _ => direction
        };
    }
    #endregion
    #region TripStopInfoByAllRoute
    /// <inheritdoc/>
    public async Task<IList<RouteStop>> LoadTripStopInfoByAllRouteAsync(IDictionary<string, string> rules, string agencyId = null)
    {
        // The context is used only for the final stop query. The route and destination loads open
        // their own contexts.
        await using var repo = DataReadContextFactory.Create("LoadTripStopInfoByAllRouteAsync");

        // A null or empty agencyId loads every route.
        var routes = await LoadRoutesAsync(agencyId);
        var destinations = new List<RouteDestination>();
        // Destinations are loaded one route at a time, each with its own query and context, so the
        // cost grows with the number of routes.
        foreach (var route in routes)
        {
            var routeDestinations = await LoadRouteDestinationsAsync(rules, route.RouteId);
            destinations.AddRange(routeDestinations);
        }
        var tripIds = destinations.Select(d => d.TripId).ToArray();
        // One query for the stops of every collected trip. The merge below is the same as in
        // LoadTripStopInfoByRouteAsync: within each group every StopId is equal, so First takes
        // the group's first row in the order the repository returned it.
        var allStops = await repo.LoadTripStopInfoByRouteAsync(tripIds, rules, _operatorSettings.ModifyStopName);
        var result = allStops
            .GroupBy(x => x.StopId)
            .Select(g => g.OrderBy(s => s.StopId).First())
            .Select(first => new RouteStop
            {
                StopId = first.StopId,
                StopName = first.StopName,
                Direction = GetDirectionDescription(first.Direction ?? string.Empty)
            })
            .ToList();
        return result.OrderByNumberFirst(x => x.StopId);
    }

    #endregion

    #region private methods
    /// <summary>
    /// Loads the rows, fills gaps for a vehicle when a label is given, and builds a StopMonitoring
    /// without the distance step that the vehicle path runs.
    /// </summary>
    private async Task<StopMonitoring> DoLoadStopMonitoringAsync(
        GTFSDataReadContext repo,
        IDictionary<string, string> rules,
        string agencyId,
        string vehicleLabel,
        string stopId)
    {
        var stopMonitoringList = await repo.LoadStopMonitoringAsync(
            rules,
            agencyId,
            vehicleLabel,
            stopId,
            _operatorSettings.ModifyStopName,
            _operatorSettings.UseTtsStopName);

        if (!string.IsNullOrWhiteSpace(vehicleLabel))
        {
            await CheckStopsMonitoringConnectionAsync(
                stopMonitoringList,
                vehicleLabel,
                rules);
        }

        return BuildStopMonitoring(stopMonitoringList);
    }
    /// <summary>
    /// Returns null for an empty list, so callers get null when the query found nothing and no row
    /// was added from TripState.
    /// </summary>
    private static StopMonitoring BuildStopMonitoring(IList<StopMonitoringDto> stopMonitoringList)
    {
        StopMonitoring result = null;
        if (stopMonitoringList.Count > 0)
        {
            var builder = new StopMonitoringBuilder(stopMonitoringList);
            result = builder.Build();
        }

        return result;
    }
    /// <summary>
    /// Adds the trip's scheduled stops that the realtime rows lack, marks those lying between
    /// realtime stops as detours, and then repairs arrival times, all in place on the given list.
    /// The vehicle's last row is kept in TripState, so a later call that finds no rows can rebuild
    /// from it.
    /// </summary>
    private async Task CheckStopsMonitoringConnectionAsync(
        List<StopMonitoringDto> stopMonitoring,
        string vehicleLabel,
        IDictionary<string, string> rules)
    {
        StopMonitoringDto sampleStop;

        if (stopMonitoring is { Count: > 0 })
        {
            // The last row is used as the trip's reference, kept in TripState under the vehicle
            // label, so that the else branch finds it when the vehicle has no rows.
            sampleStop = stopMonitoring.Last();
            // TripState holds the list element itself, not a copy, so RepairArrivalTimes changing
            // that row later in this call also changes the stored state.
            TripState.AddOrUpdate(vehicleLabel, sampleStop, (_, _) => sampleStop);
        }
        else
        {
            // With no rows and no remembered state for the vehicle, there is nothing to rebuild
            // from, and the list stays empty.
            if (!TripState.TryGetValue(vehicleLabel, out var lastKnownStop))
            {
                return;
            }
            // A clone is used so that filling missing stops from it does not change the entry
            // stored in TripState.
            sampleStop = lastKnownStop.Clone();
        }

        // Any failure below is logged and swallowed. The list is left as it was when the failure
        // happened, which may be after missing stops were added but before the times were
        // repaired.
        try
        {
            // On a cache miss the trip's stop times are loaded in sequence order. A row without a
            // Stop gets empty names and 0,0 coordinates.
            var stopTimes = await _stopTimeCache.GetAsync(
                sampleStop.TripKey,
                async () =>
                {
                    await using var repo = DataReadContextFactory.Create("CheckStopsMonitoringConnectionAsync");
                    return await repo.StopTimes
                        .AsNoTracking()
                        .Where(x => x.TripPk == sampleStop.TripKey)
                        .OrderBy(x => x.StopSequence)
                        .Select(x => new StopTimeCacheItem(
                            x.StopSequence,
                            x.StopId,
                            x.Stop != null ? x.Stop.Name : "",
                            x.Stop != null ? x.Stop.TtsName : "",
                            x.Stop != null ? x.Stop.Latitude : 0,
                            x.Stop != null ? x.Stop.Longitude : 0,
                            x.ShapeDistTravelled,
                            (TimeOnly?)x.ArrivalTime,
                            (TimeOnly?)x.DepartureTime))
                        .ToListAsync();
                });

            // The schedule position of the reference stop. If its StopId is not in the schedule,
            // the list is left unchanged and the times are not repaired.
            var currentStopIndex = stopTimes.FindIndex(s => s.StopId == sampleStop.StopId);
            if (currentStopIndex == -1) return;

            // The set starts with every StopId already in the list and ignores case, unlike the
            // default comparer used in AddMissingStopsAsync.
            var seenStopIds = new HashSet<string>(
                stopMonitoring.Select(s => s.StopId),
                StringComparer.OrdinalIgnoreCase);

            // Sorted sequences of the realtime rows only, so that the binary search below can find
            // the realtime neighbors of a scheduled stop.
            var sortedRealtimeStopSequences = stopMonitoring
                .Where(s => s.IsRealtime)
                .Select(s => s.StopSequence)
                .OrderBy(s => s)
                .ToArray();

            // With DetectDetour the whole schedule is scanned. Otherwise the scan starts at the
            // reference stop.
            var scheduledStopTimes =
                _operatorSettings.DetectDetour ? stopTimes :
                stopTimes.Skip(currentStopIndex);

            var missingStops = new List<StopMonitoringDto>();

            foreach (var scheduled in scheduledStopTimes)
            {
                // Add returns false for a StopId already in the list or already added in this
                // loop, so a stop that appears twice in the schedule is added only once.
                if (!seenStopIds.Add(scheduled.StopId))
                    continue;

                // Scheduled stops before the first stop in the incoming list (or, when it is empty,
                // before the last known stop) are never added. This matters mostly when DetectDetour
                // feeds the whole trip instead of starting at currentStopIndex. It assumes the
                // incoming list is ordered by StopSequence.
                if (scheduled.StopSequence < (stopMonitoring.FirstOrDefault() ?? sampleStop).StopSequence) continue;

                // Each added row starts as a copy made from the reference row and is marked as not
                // realtime. The stop-specific fields are overwritten below.
                var stopMonitoringDto = sampleStop.CreateBaseClone();
                stopMonitoringDto.IsRealtime = false;
                // Detour detection
                if (sortedRealtimeStopSequences.Length > 0)
                {
                    // For example, with realtime sequences [3, 7, 10] and scheduled sequence 5,
                    // BinarySearch returns ~1, so prevIdx is 0 and nextIdx is 1. Both are in
                    // range, so the stop is a detour. For sequence 12, prevIdx is 2 and nextIdx is
                    // 3, which is out of range, so it is not a detour.
                    var idx = Array.BinarySearch(sortedRealtimeStopSequences, scheduled.StopSequence);
                    var prevIdx = idx >= 0 ? idx - 1 : (~idx) - 1;
                    var nextIdx = idx >= 0 ? idx + 1 : (~idx); // first index > seq

                    // A stop is a detour only when realtime stops exist both before and after it.
                    // Stops before the first or after the last realtime stop are never flagged.
                    if (prevIdx >= 0 && nextIdx < sortedRealtimeStopSequences.Length)
                    {
                        stopMonitoringDto.IsDetour = true;
                    }
                }

                // When either date is missing, AimedArrivalDate keeps whatever the clone gave it,
                // and the past-detour skip below does not apply.
                if (sampleStop.ExpectedArrivalDate != null &&
                    scheduled.ArrivalTime != null)
                {
                    // The reference row's expected date supplies the calendar day and offset for
                    // the schedule's time of day.
                    var dayBase = sampleStop.ExpectedArrivalDate.Value;
                    var scheduledTime = scheduled.ArrivalTime!.Value;


                    // ⚠️ trip time -> now adjust for midnight crossing
                    var aimedDateTime = new DateTimeOffset(dayBase.Date
                        .Add(scheduledTime.ToTimeSpan()), dayBase.Offset);

                    // If result falls more than 12 hours before dayBase, shift it forward by 1 day
                    var diff = aimedDateTime - dayBase;
                    // For example, a reference of 23:50 on day D and a scheduled time of 00:10
                    // give D 00:10, which is 23h40m earlier, so it moves to D+1 00:10. A reference
                    // of 00:05 and a schedule of 23:55 give a difference of +23h50m, so the time
                    // moves back to D-1 23:55.
                    if (diff < TimeSpan.FromHours(-12))
                    {
                        aimedDateTime = aimedDateTime.AddDays(1);
                    }
                    // Optional sanity check (if odd values happen)
                    else if (diff > TimeSpan.FromHours(12))
                    {
                        aimedDateTime = aimedDateTime.AddDays(-1);
                    }

                    // Past detour stops are dropped right after this: a detour whose aimed time is
                    // already before the current time in the operator's zone is skipped.
                    stopMonitoringDto.AimedArrivalDate = aimedDateTime;

                    // Detour check
                    if (stopMonitoringDto.IsDetour &&
                        stopMonitoringDto.AimedArrivalDate < DateTimeHelper.GetCurrentDateOnTimezone(_operatorSettings.TimeZoneInfo))
                        continue;
                }

                // The name goes through the per-rules cache. ModifyStopName may title-case it.
                var cleanedStopName = NormalizeStopName(scheduled.StopName, rules);

                // A TTS name, when the setting is on and the name is not empty, replaces the
                // normalized name.
                if (_operatorSettings.UseTtsStopName && !string.IsNullOrEmpty(scheduled.TtsStopName))
                {
                    cleanedStopName = scheduled.TtsStopName;
                }

                // These fields identify the scheduled stop. Everything else stays as the clone
                // provided it.
                stopMonitoringDto.StopId = scheduled.StopId;
                stopMonitoringDto.StopSequence = scheduled.StopSequence;
                stopMonitoringDto.StopName = cleanedStopName;
                stopMonitoringDto.StopLongitude = scheduled.StopLongitude;
                stopMonitoringDto.StopLatitude = scheduled.StopLatitude;
                stopMonitoringDto.ShapeDistTravelled = scheduled.ShapeDistTravelled;
                missingStops.Add(stopMonitoringDto);
            }

            // Added rows are appended and the whole list is re-sorted by StopSequence. List.Sort
            // is not stable, so rows with equal sequences may swap places.
            if (missingStops.Count > 0)
            {
                stopMonitoring.AddRange(missingStops);
                stopMonitoring.Sort((a, b) => a.StopSequence.CompareTo(b.StopSequence));
            }

            // The repair runs even when nothing was added, because realtime rows alone can have
            // missing or decreasing expected times.
            RepairArrivalTimes(stopMonitoring);
        }
        catch (Exception ex)
        {
            // Logged with the vehicle label, and the caller goes on with the list as it stands.
            _logger.LogError(ex, "Error CheckStopsMonitoringConnectionAsync {vehicleId} {message}", vehicleLabel, ex.Message);
            // Ignore exceptions to avoid breaking the main flow
        }
    }

    /// <summary>
    /// Sets RemainingDistance for rows at or after the current stop and returns a new list grouped
    /// by vehicle. An empty input is returned as it is.
    /// </summary>
    private async Task<IList<StopMonitoringDto>> FetchStopDistanceAsync(IList<StopMonitoringDto> stopMonitoringList)
    {
        if (!stopMonitoringList.Any())
        {
            return stopMonitoringList;
        }

        var result = new List<StopMonitoringDto>();
        // Each vehicle's rows are measured against its own trip: the shape and the reference
        // position come from the vehicle's first row.
        foreach (var vehicleRows in stopMonitoringList.GroupBy(x => x.VehicleLabel))
        {
            // The first row of each vehicle group supplies the trip key for the shape and the
            // reference stop position.
            var stop = vehicleRows.First();
            var shapeInfo = await LoadShapeInfoAsync(stop.TripKey);

            var shapes = shapeInfo.Select(x => new ShapePoint(x.Latitude, x.Longitude, x.Distance)).ToList();
            var stopPoint = new ShapePoint(stop.StopLatitude, stop.StopLongitude);
            // This is the reference distance along the shape, computed by DistanceHelper from the
            // first row's stop coordinates and the trip's shape points.
            var currentStopDistance = DistanceHelper.GetShapePointDistance(stopPoint, shapes);

            foreach (var item in vehicleRows)
            {
                // Rows before the current stop sequence keep whatever RemainingDistance they
                // already had.
                if (item.StopSequence >= item.CurrentStopSequence)
                {
                    // For example, with ShapeDistTravelled 1520.6 and a reference distance of 300,
                    // the remaining distance is 1220.6, rounded to 1221. A negative result becomes
                    // 0, and a null on either side leaves it null.
                    var remainingDistance = item.ShapeDistTravelled - currentStopDistance;
                    if (remainingDistance < 0) remainingDistance = 0;
                    item.RemainingDistance = remainingDistance > 0 ? Math.Round(remainingDistance.Value) : remainingDistance;
                }
            }

            // A new list is returned, each vehicle's rows together in stop-sequence order; the
            // input list is not reordered.
            result.AddRange(vehicleRows.OrderBy(x => x.StopSequence));
        }

        return result;
    }

    /// <summary>
    /// Walks the rows in list order so that each expected time is later than the one before. A
    /// missing or non-increasing expected time is rebuilt from the previous row's expected time
    /// plus the scheduled gap, and ArrivalMin is set from the result.
    /// </summary>
    private void RepairArrivalTimes(IList<StopMonitoringDto> stops)
    {
        // An empty list returns at once, so TripState is not touched.
        if (stops.Count == 0) return;

        // These hold the previous row's aimed and expected times after any repair, so a run of bad
        // rows is rebuilt one after another.
        DateTimeOffset? shiftedPrevAimed = null;
        DateTimeOffset? shiftedPrevExpected = null;

        for (int i = 0; i < stops.Count; i++)
        {
            var current = stops[i];

            // The first row is never rebuilt. A comparison with a null previous expected time is
            // false, so in that case only a missing current time qualifies.
            if (i > 0 && (current.ExpectedArrivalDate == null || current.ExpectedArrivalDate <= shiftedPrevExpected))
            {
                // Time drift
                if (shiftedPrevAimed != null && shiftedPrevExpected != null)
                {
                    // Calculate the original schedule gap (e.g. +300s)
                    var gap = current.AimedArrivalDate - shiftedPrevAimed.Value;
                    // The gap is wrapped into ±12 hours across midnight. For example, a previous
                    // aimed time of 23:58 and a current one of 00:03 on the same date give
                    // −23h55m, which plus one day is 5 minutes. With a previous expected time of
                    // 10:07, the current expected time then becomes 10:12.
                    if (gap < TimeSpan.FromHours(-12)) gap = gap.Add(TimeSpan.FromDays(1));
                    else if (gap > TimeSpan.FromHours(12)) gap = gap.Add(TimeSpan.FromDays(-1));

                    // Predicted = Real Previous Actual + Original Gap
                    current.ExpectedArrivalDate = shiftedPrevExpected.Value + gap;
                    current.ArrivalMin = DateTimeHelper.GetCurrentMinuteDifferenceOnTimezone(current.ExpectedArrivalDate!.Value, _operatorSettings.TimeZoneInfo);
                }
            }

            // Calculate Sanitized Actual Time (for this stop's ArrivalMin)
            if (current.ExpectedArrivalDate != null )
            {
                // Rule: Actual cannot be before Aimed (Eliminates -1 min)
                var sanitizedActual = current.ExpectedArrivalDate.Value >= current.AimedArrivalDate ? current.ExpectedArrivalDate.Value : current.AimedArrivalDate;
                // A row running early counts from its aimed time. For example, an expected time of
                // 10:00 with an aimed time of 10:02 uses 10:02, so ArrivalMin never shows the
                // early minutes.
                current.ArrivalMin = DateTimeHelper.GetCurrentMinuteDifferenceOnTimezone(
                    sanitizedActual,
                    _operatorSettings.TimeZoneInfo);
            }
            // Finalize Trackers
            shiftedPrevAimed = current.AimedArrivalDate;
            // The trackers keep the repaired values, so the next row's gap is measured from this
            // row's adjusted time.
            shiftedPrevExpected = current.ExpectedArrivalDate;
            //check if last stop, fix when last stop is missing
            if (i == stops.Count -1 && current.ArrivalMin < -10)
            {
                // When the last row's ArrivalMin is below −10, the vehicle's TripState entry is
                // dropped, so a later call with no rows for the vehicle returns early instead of
                // rebuilding from stale state.
                TripState.TryRemove(current.VehicleLabel, out _);
            }
        }
    }

    /// <summary>
    /// Appends the scheduled stops from the first listed stop onward that the list lacks, and
    /// clears HasPassed after the first stop not passed. Failures are logged and swallowed, so the
    /// caller gets the list as far as it was changed.
    /// </summary>
    private async Task AddMissingStopsAsync(long tripPk, IDictionary<string, string> rules,
        IList<ShapeJourneyStopStop> stops)
    {
        try
        {
            // The first entry counts as the first realtime stop. An empty list changes nothing.
            var firstRealtimeStopId = stops.FirstOrDefault()?.StopId;
            if (firstRealtimeStopId == null) return;

            // The same cache and query as CheckStopsMonitoringConnectionAsync, so whichever runs
            // first fills the trip's entry for both.
            var stopTimes = await _stopTimeCache.GetAsync(
                tripPk,
                async () =>
                {
                    await using var repo = DataReadContextFactory.Create("AddMissingStopsAsync");
                    return await repo.StopTimes
                        .AsNoTracking()
                        .Where(x => x.TripPk == tripPk)
                        .OrderBy(x => x.StopSequence)
                        .Select(x => new StopTimeCacheItem(
                            x.StopSequence,
                            x.StopId,
                            x.Stop != null ? x.Stop.Name : "",
                            x.Stop != null ? x.Stop.TtsName : "",
                            x.Stop != null ? x.Stop.Latitude : 0,
                            x.Stop != null ? x.Stop.Longitude : 0,
                            x.ShapeDistTravelled,
                            (TimeOnly?)x.ArrivalTime,
                            (TimeOnly?)x.DepartureTime))
                        .ToListAsync();
                });

            // A linear, case-sensitive search for the first schedule entry with that StopId. If
            // none matches, the list is left unchanged, including HasPassed.
            var indexOfFirstRealtimeStop = -1;
            for (var i = 0; i < stopTimes.Count; i++)
            {
                if (stopTimes[i].StopId != firstRealtimeStopId) continue;
                indexOfFirstRealtimeStop = i;
                break;
            }
            if (indexOfFirstRealtimeStop == -1) return;

            // The default comparer is used here, so StopIds that differ only in case count as
            // different stops.
            var seenStopIds = new HashSet<string>(
                stops.Select(s => s.StopId));


            // Prepare a safe, fix invalid HasPassed values
            bool hasPassedChain = true;
            // Only the unbroken leading run of passed stops keeps HasPassed. For example, [true,
            // false, true] becomes [true, false, false].
            foreach (var stop in stops)
            {
                if (!hasPassedChain || !stop.HasPassed)
                {
                    hasPassedChain = false;
                    stop.HasPassed = false;
                }
            }

            // Schedule entries before the first listed stop are never added. Added stops go at the
            // end without re-sorting, so list order is not guaranteed to match stop sequence.
            var missingForward = stopTimes.Skip(indexOfFirstRealtimeStop);
            foreach (var scheduled in missingForward)
            {
                if (seenStopIds.Contains(scheduled.StopId)) continue;

                var normalizedStopName = NormalizeStopName(scheduled.StopName, rules);
                
                stops.Add(new ShapeJourneyStopStop()
                {
                    HasPassed = false,
                    Latitude = scheduled.StopLatitude,
                    Longitude = scheduled.StopLongitude,
                    Sequence = scheduled.StopSequence,
                    StopId = scheduled.StopId,
                    StopName = _operatorSettings.ModifyStopName ? normalizedStopName.ToTitleCase() : normalizedStopName
                });
            }
            return;
        }
        catch (Exception e)
        {
            _logger.LogError(e, "Error during add missing stops");
        }
    }

    /// <summary>
    /// Returns null or empty input as it is. Otherwise the result is cached per rules dictionary
    /// instance and by the exact input string.
    /// </summary>
    private string NormalizeStopName(string input, IDictionary<string, string> rules)
    {
        if (string.IsNullOrEmpty(input)) return input;

        // Stop name results are cached per rule set and by the exact input name, so another rule
        // set or letter case is normalized on its own.
        return _normalizedStopNameCache.GetOrCreateValue(rules).GetOrAdd(input, key =>
        {
            // The factory can run more than once for the same key under concurrent access, but
            // GetOrAdd stores only one result. The ModifyStopName setting in effect at that time
            // is built into the cached value.
            var normalized = key.Normalize(rules, false);
            return _operatorSettings.ModifyStopName ? normalized.ToTitleCase() : normalized;
        });
    }
    #endregion
}
