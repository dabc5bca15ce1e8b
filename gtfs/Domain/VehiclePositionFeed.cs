namespace Prireto.Integration.GTFS.Domain;

/// <summary>
/// Parsed GTFS-realtime vehicle position feed.
/// </summary>
public class VehiclePositionFeed
{
    public MTFeedHeader Header { get; set; } = new();
    public IList<MTVehiclePosition> Items { get; set; } = new List<MTVehiclePosition>();
}
