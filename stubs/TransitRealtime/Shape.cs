// Stand-in for the GTFS-realtime bindings (TransitRealtime): a shape sent in a realtime feed.
namespace TransitRealtime;

/// <summary>
/// A shape whose points are a Google encoded polyline.
/// </summary>
public class Shape
{
    public string ShapeId { get; set; } = "";

    public string EncodedPolyline { get; set; } = "";
}
