using Prireto.Integration.GTFS.Domain.API;

namespace Prireto.Integration.GTFS.DataAccess.Domain;

/// <summary>
/// A train's position: the fields of VehiclePosition without the trip key.
/// </summary>
public class TrainPosition
{
    public string? AgencyId { get; set; }
    public string? RouteId { get; set; }
    public string? TripId { get; set; }
    public string? StopId { get; set; }
    public string? VehicleLabel { get; set; }
    public Location Location { get; set; } = new();
    public DateTime? Timestamp { get; set; }
    public string? RouteType { get; set; }
    public bool IsActive { get; set; }
}
