using Prireto.Common.Core;
using Prireto.Common.Core.Model.Pagination;
using Prireto.Integration.GTFS.DataAccess.Domain;
using Prireto.Integration.GTFS.Domain.API;

namespace Prireto.Integration.GTFS.DataAccess.Interfaces;

/// <summary>
/// Read API over the gtfs schema: trips, vehicles, stop and vehicle monitoring, routes, stops,
/// shapes and alerts. rules are the name normalisation rules applied to stop names.
/// </summary>
public interface IGtfsDataReadServices
{
    /// <summary>gtfs.trip_info rows of the given trip ids.</summary>
    IList<TripInfoExt> LoadTripInfo(IList<string> tripIds);

    /// <summary>Newest position per vehicle, filtered by the non-null arguments.</summary>
    Task<IList<VehiclePosition>> LoadVehiclePositionsAsync(string agencyId, string tripId, string vehicleLabel);

    /// <summary>SIRI vehicle monitoring of a vehicle's calls; null when agencyId is null.</summary>
    Task<VehicleMonitoring> LoadVehicleMonitoringConnectionAsync(IDictionary<string, string> rules, string agencyId, string vehicleLabel);

    /// <summary>SIRI stop monitoring; null when agencyId is null or nothing matches.</summary>
    Task<StopMonitoring> LoadStopMonitoringAsync(IDictionary<string, string> rules, string agencyId, string stopId, string vehicleLabel);

    /// <summary>Unformatted stop monitoring rows with remaining distances, ordered by stop sequence.</summary>
    Task<IList<StopMonitoringDto>> LoadRawStopMonitoringAsync(IDictionary<string, string> rules, string? agencyId = null, string? stopId = null, string? vehicleLabel = null);

    /// <summary>The soonest limit rows of gtfs.static_stop_monitoring.</summary>
    Task<IReadOnlyList<StopMonitoringDto>> LoadStaticStopMonitoringAsync(IDictionary<string, string> rules, int limit);

    /// <summary>Detour shape points of a trip, ordered by sequence.</summary>
    Task<IList<ShapePoint>> LoadNewShapesAsync(string tripId);

    /// <summary>Connecting routes at a stop after the arrival time on a route.</summary>
    IList<ConnectionRoute> LoadConnectionRoutes(string routeId, string stopId, TimeSpan arrivalTime);

    /// <summary>Async form of LoadConnectionRoutes.</summary>
    Task<IList<ConnectionRoute>> LoadConnectionRoutesAsync(string routeId, string stopId, TimeSpan arrivalTime);

    /// <summary>The route, or null.</summary>
    Route LoadRouteById(string routeId);

    /// <summary>Async form of LoadRouteById.</summary>
    Task<Route> LoadRouteByIdAsync(string routeId);

    /// <summary>The stop, or null.</summary>
    Stop LoadStopById(IDictionary<string, string> rules, string stopId);

    /// <summary>Async form of LoadStopById.</summary>
    Task<Stop> LoadStopByIdAsync(IDictionary<string, string> rules, string stopId);

    /// <summary>Stops of a location type; StopPoint also takes stops without one.</summary>
    Task<List<Stop>> LoadStopByTypeAsync(IDictionary<string, string> rules, StopType type);

    /// <summary>All stops.</summary>
    Task<IList<Stop>> LoadStopsAsync(IDictionary<string, string> rules);

    /// <summary>One page of the filtered and sorted stops.</summary>
    Task<PagedResult<Stop>> LoadStopsAsync(IDictionary<string, string> rules, DynamicFilterParams filterParams);

    /// <summary>All stops with title-cased names.</summary>
    Task<IList<Stop>> LoadTitleCaseStopsAsync(IDictionary<string, string> rules);

    /// <summary>Alerts of any of the given route, trip, stop, agency or route type, with the cause and effect.</summary>
    Task<IList<ServiceAlert>> LoadServiceAlertsAsync(string routeId, string tripId, string stopId, string agencyId, string routeType, string cause, string effect);

    /// <summary>Shape points of a trip key, cached.</summary>
    Task<IList<ShapeJourneyStopShape>> LoadShapeInfoAsync(long tripKey);

    /// <summary>Stops of a trip key with passed flags, completed from the schedule, cached.</summary>
    Task<IList<ShapeJourneyStopStop>> LoadStopInfoAsync(long tripKey, string vehicleLabel, IDictionary<string, string> rules, bool modifyStopName = false);

    /// <summary>Shapes per route, optionally limited to route ids (or short names) and trip ids.</summary>
    Task<IList<RouteShape>> LoadRouteShapesAsync(IList<string>? routeIds = null, IList<string>? tripIds = null);

    /// <summary>All routes, numeric ids first.</summary>
    IList<Route> LoadRoutes();

    /// <summary>Routes of an agency, or all when agencyId is empty; numeric ids first.</summary>
    Task<IList<Route>> LoadRoutesAsync(string? agencyId = null);

    /// <summary>Destination stops of a route.</summary>
    IList<RouteDestination> LoadRouteDestinations(IDictionary<string, string> rules, string routeId);

    /// <summary>Async form of LoadRouteDestinations.</summary>
    Task<IList<RouteDestination>> LoadRouteDestinationsAsync(IDictionary<string, string> rules, string routeId);

    /// <summary>Stops of a trip.</summary>
    IList<TripStopInfo> LoadTripStopInfo(IDictionary<string, string> rules, string tripId);

    /// <summary>Async form of LoadTripStopInfo.</summary>
    Task<IList<TripStopInfo>> LoadTripStopInfoAsync(IDictionary<string, string> rules, string tripId);

    /// <summary>Distinct stops served by the trips ending at the route's destinations.</summary>
    Task<IList<RouteStop>> LoadTripStopInfoByRouteAsync(IDictionary<string, string> rules, string routeId);

    /// <summary>LoadTripStopInfoByRouteAsync over all routes of an agency, or of all agencies.</summary>
    Task<IList<RouteStop>> LoadTripStopInfoByAllRouteAsync(IDictionary<string, string> rules, string? agencyId = null);
}
