namespace Prireto.Integration.GTFS.Domain;

/// <summary>
/// Per-operator settings read by the services; TimeZoneInfo defaults to UTC.
/// </summary>
public class GTFSOperatorSettings
{
    public bool ModifyStopName { get; set; }
    public bool UseTtsStopName { get; set; }
    public bool DetectDetour { get; set; }
    public TimeZoneInfo TimeZoneInfo { get; set; } = TimeZoneInfo.Utc;
    public string? OneDirectionDescription { get; set; }
    public string? OppositeDirectionDescription { get; set; }
    public bool UpdateRouteShortcut { get; set; }
    /// <summary>RouteType name to keep when saving routes; empty keeps all.</summary>
    public string? RouteType { get; set; }
    public bool HasCrossAgencyTransfer { get; set; }
    public string? FilteredAgency { get; set; }
    /// <summary>Written as the feed info publisher name.</summary>
    public string ServiceName { get; set; } = string.Empty;
}
