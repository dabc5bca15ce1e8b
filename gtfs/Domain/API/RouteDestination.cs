namespace Prireto.Integration.GTFS.Domain.API;

/// <summary>
/// A destination stop of a route's trip.
/// </summary>
public class RouteDestination
{
    public string? TripId { get; set; }
    public string? StopId { get; set; }
    public string? StopName { get; set; }
}
