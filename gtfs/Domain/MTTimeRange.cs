namespace Prireto.Integration.GTFS.Domain;

/// <summary>
/// Active period of an alert in unix seconds; a missing bound is open.
/// </summary>
public class MTTimeRange
{
    public long? Start { get; set; }
    public long? End { get; set; }
}
