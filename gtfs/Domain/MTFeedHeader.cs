namespace Prireto.Integration.GTFS.Domain;

/// <summary>
/// Feed header; Timestamp is in unix seconds, Incrementality defaults to the GTFS-realtime default.
/// </summary>
public class MTFeedHeader
{
    public long? Timestamp { get; set; }
    public string Incrementality { get; set; } = "FullDataset";
}
