namespace Prireto.Integration.GTFS.Domain;

/// <summary>
/// Parsed GTFS-realtime service alert feed.
/// </summary>
public class AlertFeed
{
    public MTFeedHeader Header { get; set; } = new();
    public IList<MTAlert> Items { get; set; } = new List<MTAlert>();
}
