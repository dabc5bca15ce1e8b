namespace Prireto.Integration.GTFS.Domain;

/// <summary>
/// Parsed GTFS-realtime vehicle position; Timestamp in unix seconds.
/// </summary>
public class MTVehiclePosition
{
    public long? VehicleId { get; set; }
    public string? Label { get; set; }
    public string? LicensePlate { get; set; }
    public string? StopId { get; set; }
    public MTVehicleStopStatus? CurrentStatus { get; set; }
    public double? Latitude { get; set; }
    public double? Longitude { get; set; }
    public double? Bearing { get; set; }
    public double? Odometer { get; set; }
    public double? Speed { get; set; }
    public string? TripId { get; set; }
    public int? TripDirectionId { get; set; }
    public string? TripRouteId { get; set; }
    public DateOnly? TripStartDate { get; set; }
    public TimeOnly? TripStartTime { get; set; }
    public long? Timestamp { get; set; }
    public int? CurrentStopSequence { get; set; }
    public OccupancyStatus? OccupancyStatus { get; set; }
    public CongestionLevel? CongestionLevel { get; set; }
    public bool Active { get; set; }
    public string? Version { get; set; }

    /// <summary>
    /// Key of the vehicle: the label, or the vehicle id when the label is blank or "0"; never null.
    /// </summary>
    public string LabelDisplay =>
        !string.IsNullOrWhiteSpace(Label) && Label != "0" ? Label : VehicleId?.ToString() ?? string.Empty;
}
