namespace Prireto.Integration.GTFS.Domain;

/// <summary>
/// Parsed GTFS-realtime trip update; times in unix seconds.
/// </summary>
public class MTTripUpdate
{
    public string? Id { get; set; }
    public long? VehicleId { get; set; }
    public string? VehicleLabel { get; set; }
    public string? VehicleLicensePlate { get; set; }
    public string? TripId { get; set; }
    public string? TripRouteId { get; set; }
    public int? TripDirectionId { get; set; }
    public DateOnly? TripStartDate { get; set; }
    public TimeOnly? TripStartTime { get; set; }
    public TransitRealtime.TripDescriptor.Types.ScheduleRelationship? ScheduleRelationship { get; set; }
    public long? Timestamp { get; set; }
    public bool Active { get; set; }
    public string? Version { get; set; }
    public IList<MTStopTimeUpdate> StopTimeUpdates { get; set; } = new List<MTStopTimeUpdate>();
    /// <summary>Set when the update describes a modified (detoured) trip.</summary>
    public MTModifiedTripSelector? ModifiedTrip { get; set; }
}
