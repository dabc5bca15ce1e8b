namespace Prireto.Integration.GTFS.Domain;

/// <summary>
/// Parsed GTFS-realtime trip update feed.
/// </summary>
public class TripUpdateFeed
{
    public MTFeedHeader Header { get; set; } = new();
    public IList<MTTripUpdate> Items { get; set; } = new List<MTTripUpdate>();
}
