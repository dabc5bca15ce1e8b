/*
 * Keeps an in-memory snapshot of GTFS-realtime state as frozen dictionaries that readers fetch
 * through properties and writers replace through the Update methods. Each Update method builds new
 * dictionaries from feed data and publishes them with Volatile.Write, and each property uses
 * Volatile.Read, so a reader holds either the previous or the next fully built dictionary. Vehicle
 * positions are merged into the existing state, keeping newer timestamps. Trip updates, alerts,
 * shapes, trip modifications and stops replace their earlier state outright. Trip updates are kept
 * only when they match data in the static store, so the static store must be loaded first.
 */
using System.Collections.Frozen;
using Prireto.Common.DataAccess.Domain;
using Prireto.Integration.GTFS.DataAccess.Domain;
using Prireto.Integration.GTFS.DataAccess.Interfaces;
using Prireto.Integration.GTFS.DataAccess.PostgreSQL.Extensions;
using Prireto.Integration.GTFS.Domain;
using Prireto.Integration.GTFS.Domain.RealTimeExtensions;
using Prireto.Integration.GTFS.Utils;
using TransitRealtime;

namespace Prireto.Integration.GTFS.DataAccess.PostgreSQL.Services;

public sealed class GtfsRealtimeStateStore : IGtfsRealtimeStateReader, IGtfsRealtimeStateWriter
{
    private readonly IGtfsStaticStore _staticStore;
    /// <summary>
    /// Keyed by LabelDisplay; this is the only state carried over between updates, and entries are
    /// never removed.
    /// </summary>
    private FrozenDictionary<string, MTVehiclePosition> _vehiclePositions;
    /// <summary>
    /// Keyed by trip id, pairing the unmodified and the modified trip update for the same trip.
    /// </summary>
    private FrozenDictionary<string, MTTripUpdateGroup> _tripUpdateGroups;
    /// <summary>
    /// One merged trip update per trip id, built from the matching entry in _tripUpdateGroups.
    /// </summary>
    private FrozenDictionary<string, MTTripUpdate> _tripUpdatesByTrip;
    /// <summary>
    /// Alert informed-entity selectors indexed by agency id; the following fields index the same
    /// selectors by route, trip, stop and route type.
    /// </summary>
    private FrozenDictionary<string, MTEntitySelector[]> _entitySelectorsByAgencyId;
    private FrozenDictionary<string, MTEntitySelector[]> _entitySelectorsByRouteId;
    private FrozenDictionary<string, MTEntitySelector[]> _entitySelectorsByTripId;
    private FrozenDictionary<string, MTEntitySelector[]> _entitySelectorsByStopId;
    private FrozenDictionary<string, MTEntitySelector[]> _entitySelectorsByRouteType;
    private FrozenDictionary<string, IReadOnlyList<MTGeoCoordinate>> _shapes;
    private FrozenDictionary<string, TripModifications> _tripModifications;
    private FrozenDictionary<string, StopDto> _stops;

    // New dictionaries for trip updates
    private FrozenDictionary<(string RouteId, string TripId), MTTripUpdate> _tripUpdatesByRoute;
    /// <summary>
    /// Latest update per vehicle label and trip pair; entries without a label or trip id are
    /// absent.
    /// </summary>
    private FrozenDictionary<(string VehicleLabel, string TripId), MTTripUpdate> _tripUpdatesByVehicleLabel;
    /// <summary>
    /// Latest update per vehicle id and trip pair; vehicle id 0 is excluded along with a missing
    /// one.
    /// </summary>
    private FrozenDictionary<(long VehicleId, string TripId), MTTripUpdate> _tripUpdatesByVehicleId;

    public GtfsRealtimeStateStore(IGtfsStaticStore staticStore)
    {
        _staticStore = staticStore;
        _vehiclePositions = FrozenDictionary<string, MTVehiclePosition>.Empty;
        _tripUpdateGroups = FrozenDictionary<string, MTTripUpdateGroup>.Empty;
        _tripUpdatesByTrip = FrozenDictionary<string, MTTripUpdate>.Empty;
        _entitySelectorsByAgencyId = FrozenDictionary<string, MTEntitySelector[]>.Empty;
        _entitySelectorsByRouteId = FrozenDictionary<string, MTEntitySelector[]>.Empty;
        _entitySelectorsByTripId = FrozenDictionary<string, MTEntitySelector[]>.Empty;
        _entitySelectorsByStopId = FrozenDictionary<string, MTEntitySelector[]>.Empty;
        _entitySelectorsByRouteType = FrozenDictionary<string, MTEntitySelector[]>.Empty;
        _shapes = FrozenDictionary<string, IReadOnlyList<MTGeoCoordinate>>.Empty;
        _tripModifications = FrozenDictionary<string, TripModifications>.Empty;
        _stops = FrozenDictionary<string, StopDto>.Empty;

        _tripUpdatesByRoute = FrozenDictionary<(string RouteId, string TripId), MTTripUpdate>.Empty;
        _tripUpdatesByVehicleLabel = FrozenDictionary<(string VehicleLabel, string TripId), MTTripUpdate>.Empty;
        _tripUpdatesByVehicleId = FrozenDictionary<(long VehicleId, string TripId), MTTripUpdate>.Empty;

    }

    /// <summary>
    /// A later read may return a newer snapshot, so keeping the returned reference gives a
    /// consistent view across several lookups.
    /// </summary>
    public FrozenDictionary<string, MTVehiclePosition> VehiclePositions => Volatile.Read(ref _vehiclePositions);
    public FrozenDictionary<string, MTTripUpdate> TripUpdatesByTrip => Volatile.Read(ref _tripUpdatesByTrip);
    public FrozenDictionary<string, MTEntitySelector[]> EntitySelectorsByAgencyId => Volatile.Read(ref _entitySelectorsByAgencyId);
    public FrozenDictionary<string, MTEntitySelector[]> EntitySelectorsByRouteId => Volatile.Read(ref _entitySelectorsByRouteId);
    public FrozenDictionary<string, MTEntitySelector[]> EntitySelectorsByTripId => Volatile.Read(ref _entitySelectorsByTripId);
    public FrozenDictionary<string, MTEntitySelector[]> EntitySelectorsByStopId => Volatile.Read(ref _entitySelectorsByStopId);
    public FrozenDictionary<string, MTEntitySelector[]> EntitySelectorsByRouteType => Volatile.Read(ref _entitySelectorsByRouteType);
    public FrozenDictionary<string, IReadOnlyList<MTGeoCoordinate>> Shapes => Volatile.Read(ref _shapes);
    public FrozenDictionary<string, TripModifications> TripModifications => Volatile.Read(ref _tripModifications);
    public FrozenDictionary<string, StopDto> Stops => Volatile.Read(ref _stops);

    public FrozenDictionary<(string RouteId, string TripId), MTTripUpdate> TripUpdatesByRoute => Volatile.Read(ref _tripUpdatesByRoute);
    public FrozenDictionary<(string VehicleLabel, string TripId), MTTripUpdate> TripUpdatesByVehicleLabel => Volatile.Read(ref _tripUpdatesByVehicleLabel);
    public FrozenDictionary<(long VehicleId, string TripId), MTTripUpdate> TripUpdatesByVehicleId => Volatile.Read(ref _tripUpdatesByVehicleId);

    /// <summary>
    /// Drops an item only when its Label is "0" and its VehicleId is also 0. Sorting by timestamp
    /// before grouping makes Last the newest per LabelDisplay; for label "12" at timestamps 100 and
    /// 120, the 120 entry is kept.
    /// </summary>
    public void UpdateVehiclePositions(IList<MTVehiclePosition> items)
    {
        // Unique by label, keeping the most recent one
        var unique = items
            .Where(x => x.Label != "0" || x.VehicleId != 0)
            .OrderBy(x => x.Timestamp)
            .GroupBy(x => x.LabelDisplay)
            .Select(g => g.Last())
            .ToFrozenDictionary(x => x.LabelDisplay);

        var existing = Volatile.Read(ref _vehiclePositions);
        // Starts from a copy of the published dictionary, so vehicles missing from this batch keep
        // their last position.
        var dict = new Dictionary<string, MTVehiclePosition>(existing);

        // Insert or keep newer timestamps
        foreach (var (label, vehicle) in unique)
        {
            // A stored position newer than the incoming one wins; equal timestamps take the
            // incoming item.
            if (!dict.TryGetValue(label, out var prev) || vehicle.Timestamp >= prev.Timestamp)
            {
                dict[label] = vehicle;
            }
        }

        Volatile.Write(ref _vehiclePositions, dict.ToFrozenDictionary());
    }

    public void UpdateTripUpdates(IReadOnlyList<MTTripUpdate> items)
    {
        // Keeps an update if its route id is known to the static store, or if its trip id resolves
        // to a trip whose TripPk has trip info.
        List<MTTripUpdate> knownUpdates = items
            .Where(x => (!string.IsNullOrWhiteSpace(x.TripRouteId) && _staticStore.TripInfoByRouteId.ContainsKey(x.TripRouteId))||
                        (!string.IsNullOrWhiteSpace(x.TripId) && _staticStore.TripsById.TryGetValue(x.TripId, out var trip) && _staticStore.TripInfoByTripPk.ContainsKey(trip.TripPk)))
            .ToList();

        // Requires both route and trip id; the timestamp sort plus Last keeps the newest update
        // per pair.
        var newByRoute = knownUpdates
            .Where(x => !string.IsNullOrWhiteSpace(x.TripRouteId) && !string.IsNullOrWhiteSpace(x.TripId))
            .OrderBy(x => x.Timestamp)
            .GroupBy(x => (x.TripRouteId, x.TripId))
            .Select(g => g.Last())
            .ToFrozenDictionary(x => (x.TripRouteId, x.TripId));

        var newByVehicleLabel = knownUpdates
            .Where(x => !string.IsNullOrWhiteSpace(x.VehicleLabel) && !string.IsNullOrWhiteSpace(x.TripId))
            .OrderBy(x => x.Timestamp)
            .GroupBy(x => (x.VehicleLabel, x.TripId!))
            .Select(g => g.Last())
            .ToFrozenDictionary(x => (x.VehicleLabel, x.TripId!));

        var newByVehicleId = knownUpdates
            .Where(x => x.VehicleId is {} && x.VehicleId.Value != 0 && !string.IsNullOrWhiteSpace(x.TripId))
            .OrderBy(x => x.Timestamp)
            .GroupBy(x => (x.VehicleId!.Value, x.TripId!))
            .Select(g => g.Last())
            .ToFrozenDictionary(x => (x.VehicleId!.Value, x.TripId!));

        // No timestamp ordering here, so input order decides the pair. The first update with no
        // ModifiedTrip becomes Original, the first with one becomes Modified, and later ones in
        // the group are ignored. Either side may be null.
        var newGroups = knownUpdates
            .Where(x => !string.IsNullOrWhiteSpace(x.TripId))
            .GroupBy(x => x.TripId)
            .Select(g =>
            {
                var original = g.FirstOrDefault(x => x.ModifiedTrip == null);
                var modified = g.FirstOrDefault(x => x.ModifiedTrip != null);
                return new MTTripUpdateGroup { TripId = g.Key!, Modified = modified, Original = original };
            })
            .ToFrozenDictionary(x => x.TripId);

        // Merge collapses each group into a single trip update keyed by the same trip id.
        var merged = newGroups.ToDictionary(x => x.Key, x => x.Value.Merge()).ToFrozenDictionary();

        // The five writes are separate, so a reader reading two of these properties during an
        // update can see one new and one old dictionary.
        Volatile.Write(ref _tripUpdateGroups, newGroups);
        Volatile.Write(ref _tripUpdatesByTrip, merged);
        Volatile.Write(ref _tripUpdatesByRoute, newByRoute);
        Volatile.Write(ref _tripUpdatesByVehicleLabel, newByVehicleLabel);
        Volatile.Write(ref _tripUpdatesByVehicleId, newByVehicleId);
    }

    /// <summary>
    /// Rebuilds every alert index from scratch; an empty alert list clears all five.
    /// </summary>
    public void UpdateAlerts(IList<MTAlert> alerts)
    {
        var byAgencyId = new Dictionary<string, List<MTEntitySelector>>();
        var byRouteId = new Dictionary<string, List<MTEntitySelector>>();
        var byTripId = new Dictionary<string, List<MTEntitySelector>>();
        var byStopId = new Dictionary<string, List<MTEntitySelector>>();
        var byRouteType = new Dictionary<string, List<MTEntitySelector>>();

        foreach (var alert in alerts)
        {
            // A selector with several fields set is added to each matching index. The same
            // selector can appear more than once under a key.
            foreach (var entity in alert.InformedEntities)
            {
                if (entity.AgencyId != null)
                    AddEntitySelector(byAgencyId, entity.AgencyId, entity);

                if (entity.RouteId != null)
                    AddEntitySelector(byRouteId, entity.RouteId, entity);

                if (entity.TripId != null)
                    AddEntitySelector(byTripId, entity.TripId, entity);

                if (entity.StopId != null)
                    AddEntitySelector(byStopId, entity.StopId, entity);

                if (entity.RouteType != null)
                    AddEntitySelector(byRouteType, entity.RouteType, entity);
            }
        }

        // Lists become arrays so the published values match the MTEntitySelector[] property types.
        Volatile.Write(ref _entitySelectorsByAgencyId, byAgencyId.ToFrozenDictionary(kvp => kvp.Key, kvp => kvp.Value.ToArray()));
        Volatile.Write(ref _entitySelectorsByRouteId, byRouteId.ToFrozenDictionary(kvp => kvp.Key, kvp => kvp.Value.ToArray()));
        Volatile.Write(ref _entitySelectorsByTripId, byTripId.ToFrozenDictionary(kvp => kvp.Key, kvp => kvp.Value.ToArray()));
        Volatile.Write(ref _entitySelectorsByStopId, byStopId.ToFrozenDictionary(kvp => kvp.Key, kvp => kvp.Value.ToArray()));
        Volatile.Write(ref _entitySelectorsByRouteType, byRouteType.ToFrozenDictionary(kvp => kvp.Key, kvp => kvp.Value.ToArray()));
    }



    public void UpdateShapes(IReadOnlyList<Shape> shapes)
    {
        // Polylines are decoded once here rather than on each read. A duplicate ShapeId makes
        // ToFrozenDictionary throw before the write, leaving the previous shapes in place.
        Volatile.Write(ref _shapes, shapes.ToFrozenDictionary(x => x.ShapeId, x => GeoUtils.DecodePolyline(x.EncodedPolyline)));
    }

    public void UpdateTripModifications(IDictionary<string, TripModifications> tripModifications)
    {
        // Copies into a frozen dictionary, so later changes to the caller's dictionary do not
        // reach the store.
        Volatile.Write(ref _tripModifications, tripModifications.ToFrozenDictionary());
    }

    public void UpdateStops(IReadOnlyList<Stop> stops, IDictionary<string, string> rules)
    {
        // Each stop is converted with the supplied rules. As with shapes, a duplicate StopId
        // throws and keeps the old stops.
        Volatile.Write(ref _stops, stops.ToFrozenDictionary(
            x => x.StopId,
            x => x.FromRealtimeStop(rules))
        );
    }


    /// <summary>
    /// Groups selectors per key and creates the list the first time a key is seen.
    /// </summary>
    private static void AddEntitySelector<TKey>(Dictionary<TKey, List<MTEntitySelector>> dict, TKey key, MTEntitySelector selector)
    {
        if (!dict.TryGetValue(key, out var list))
        {
            list = new List<MTEntitySelector>();
            dict[key] = list;
        }
        list.Add(selector);
    }
}
