namespace Prireto.Integration.GTFS.Domain;

/// <summary>
/// Arrival or departure of a stop time update; Time in unix seconds, Delay in seconds.
/// </summary>
public class MTStopTimeEvent
{
    public int? Delay { get; set; }
    public long? Time { get; set; }
    public int? Uncertainty { get; set; }
}
