using System.Collections.Frozen;
using Prireto.Common.DataAccess.Domain;
using Prireto.Integration.GTFS.DataAccess.Domain;
using Prireto.Integration.GTFS.Domain;
using TransitRealtime;

namespace Prireto.Integration.GTFS.DataAccess.Interfaces;

/// <summary>
/// Read side of the in-memory realtime state; each getter returns the latest published snapshot.
/// </summary>
public interface IGtfsRealtimeStateReader
{
    /// <summary>Latest position per vehicle label.</summary>
    FrozenDictionary<string, MTVehiclePosition> VehiclePositions { get; }

    /// <summary>Merged trip update per trip id.</summary>
    FrozenDictionary<string, MTTripUpdate> TripUpdatesByTrip { get; }

    FrozenDictionary<string, MTEntitySelector[]> EntitySelectorsByAgencyId { get; }
    FrozenDictionary<string, MTEntitySelector[]> EntitySelectorsByRouteId { get; }
    FrozenDictionary<string, MTEntitySelector[]> EntitySelectorsByTripId { get; }
    FrozenDictionary<string, MTEntitySelector[]> EntitySelectorsByStopId { get; }
    FrozenDictionary<string, MTEntitySelector[]> EntitySelectorsByRouteType { get; }

    /// <summary>Decoded shape points per shape id.</summary>
    FrozenDictionary<string, IReadOnlyList<MTGeoCoordinate>> Shapes { get; }

    FrozenDictionary<string, TripModifications> TripModifications { get; }

    /// <summary>Realtime stops per stop id.</summary>
    FrozenDictionary<string, StopDto> Stops { get; }

    /// <summary>Newest trip update per (route id, trip id).</summary>
    FrozenDictionary<(string RouteId, string TripId), MTTripUpdate> TripUpdatesByRoute { get; }

    /// <summary>Newest trip update per (vehicle label, trip id).</summary>
    FrozenDictionary<(string VehicleLabel, string TripId), MTTripUpdate> TripUpdatesByVehicleLabel { get; }

    /// <summary>Newest trip update per (vehicle id, trip id).</summary>
    FrozenDictionary<(long VehicleId, string TripId), MTTripUpdate> TripUpdatesByVehicleId { get; }
}
