namespace Prireto.Integration.GTFS.Domain.API;

/// <summary>
/// Service alert as read from the database; dates as ISO text.
/// </summary>
public class ServiceAlert
{
    public string? Start { get; set; }
    public string? End { get; set; }
    public string? AgencyId { get; set; }
    public string? RouteId { get; set; }
    public string? RouteType { get; set; }
    public string? StopId { get; set; }
    public string? TripId { get; set; }
    public string? Effect { get; set; }
    public string? Cause { get; set; }
    public string? DescriptionText { get; set; }
    public string? HeaderText { get; set; }
}
