namespace Prireto.Integration.GTFS.Domain.API;

/// <summary>
/// Stop monitoring response.
/// </summary>
public class StopMonitoring
{
    public GtfsStop? Gtfs { get; set; }
}
