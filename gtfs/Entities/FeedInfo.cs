namespace Prireto.Integration.GTFS.Entities;

/// <summary>
/// GTFS feed_info.txt row; dates as yyyyMMdd text.
/// </summary>
public class FeedInfo : GTFSEntity
{
    public string? PublisherName { get; set; }
    public string? PublisherUrl { get; set; }
    public string? Lang { get; set; }
    public string? StartDate { get; set; }
    public string? EndDate { get; set; }
    public string? Version { get; set; }
}
