namespace Prireto.Integration.GTFS.Domain;

/// <summary>
/// Settings of the data services.
/// </summary>
public class GTFSServicesSettings
{
    /// <summary>Number of latest realtime feeds kept by the cleanup.</summary>
    public int RealtimeFeedLimit { get; set; }
}
