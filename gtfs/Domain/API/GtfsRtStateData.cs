namespace Prireto.Integration.GTFS.Domain.API;

/// <summary>
/// State of one kind of realtime data: Status is OK or NOK.
/// </summary>
public class GtfsRtStateData
{
    public string? Data { get; set; }
    public string? Status { get; set; }
    public DateTime? LastUpdate { get; set; }
}
