using Prireto.Integration.GTFS.Domain.API;

namespace Prireto.Integration.GTFS.DataAccess.Domain;

/// <summary>
/// A vehicle's current position, read from gtfs.vehicle_position_current; TripKey is the trip_pk.
/// </summary>
public class VehiclePosition
{
    public string? AgencyId { get; set; }
    public string? RouteId { get; set; }
    public string? TripId { get; set; }
    public long? TripKey { get; set; }
    public string? StopId { get; set; }
    public string? VehicleLabel { get; set; }
    public Location Location { get; set; } = new();
    public DateTime? Timestamp { get; set; }
    public string? RouteType { get; set; }
    public bool IsActive { get; set; }
}
