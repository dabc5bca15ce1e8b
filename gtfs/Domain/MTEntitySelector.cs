namespace Prireto.Integration.GTFS.Domain;

/// <summary>
/// Entity an alert informs; a record, so equal selectors compare equal.
/// </summary>
public record MTEntitySelector
{
    public string? AlertId { get; set; }
    public string? AgencyId { get; set; }
    public string? RouteId { get; set; }
    public string? RouteType { get; set; }
    public string? StopId { get; set; }
    public string? TripId { get; set; }
    public string? TripRouteId { get; set; }
    public int? TripDirectionId { get; set; }
    public TimeOnly? TripStartTime { get; set; }
    public DateOnly? TripStartDate { get; set; }
    public string? TripScheduleRelationship { get; set; }
}
