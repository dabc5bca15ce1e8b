using Prireto.Integration.GTFS.Domain;
using TransitRealtime;

namespace Prireto.Integration.GTFS.DataAccess.Interfaces;

/// <summary>
/// Write side of the in-memory realtime state.
/// </summary>
public interface IGtfsRealtimeStateWriter
{
    /// <summary>Merges the positions into the held ones; newer timestamps win per label.</summary>
    void UpdateVehiclePositions(IList<MTVehiclePosition> items);

    /// <summary>Replaces the trip update indexes with the updates the static store knows.</summary>
    void UpdateTripUpdates(IReadOnlyList<MTTripUpdate> items);

    /// <summary>Replaces the entity selector indexes.</summary>
    void UpdateAlerts(IList<MTAlert> alerts);

    /// <summary>Replaces the shapes, decoding their polylines.</summary>
    void UpdateShapes(IReadOnlyList<Shape> shapes);

    void UpdateTripModifications(IDictionary<string, TripModifications> tripModifications);

    /// <summary>Replaces the realtime stops; rules normalize their names.</summary>
    void UpdateStops(IReadOnlyList<Stop> stops, IDictionary<string, string> rules);
}
