namespace Prireto.Integration.GTFS.Domain.API;

/// <summary>
/// A stop served by a route; Direction is the trip direction text or its configured description.
/// </summary>
public class RouteStop
{
    public string? StopId { get; set; }
    public string? StopName { get; set; }
    public string? Direction { get; set; }
}
