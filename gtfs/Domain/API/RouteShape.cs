using Prireto.Common.Core;

namespace Prireto.Integration.GTFS.Domain.API;

/// <summary>
/// Shape of a route's trip with its points in sequence.
/// </summary>
public class RouteShape
{
    public string? RouteId { get; set; }
    public string? RouteName { get; set; }
    public string? ShortName { get; set; }
    public string? Shortcut { get; set; }
    public string? Color { get; set; }
    public string? TripId { get; set; }
    public string? ShapeId { get; set; }
    public List<ShapePoint> Points { get; set; } = [];
}
