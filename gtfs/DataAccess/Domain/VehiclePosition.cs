namespace Prireto.Integration.GTFS.DataAccess.Domain;

/// <summary>
/// A vehicle's current position, read from gtfs.vehicle_position_current; TripKey is the trip_pk.
/// </summary>
public class VehiclePosition : TrainPosition
{
    public long? TripKey { get; set; }
}
