namespace Prireto.Integration.GTFS.Domain;

/// <summary>
/// Parsed stop time update of a trip update; ScheduleRelationship holds the member name.
/// </summary>
public class MTStopTimeUpdate
{
    public int? StopSequence { get; set; }
    public string? StopId { get; set; }
    public MTStopTimeEvent Arrival { get; set; } = new();
    public MTStopTimeEvent Departure { get; set; } = new();
    public string? ScheduleRelationship { get; set; }
    public string? TripId { get; set; }
    public string? TripUpdateId { get; set; }
}
