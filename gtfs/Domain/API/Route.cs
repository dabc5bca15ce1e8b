namespace Prireto.Integration.GTFS.Domain.API;

/// <summary>
/// Route as returned by the read services; RouteType is the GTFS code.
/// </summary>
public class Route
{
    public string? AgencyId { get; set; }
    public string? RouteId { get; set; }
    public string? RouteShortName { get; set; }
    public string? RouteLongName { get; set; }
    public string? RouteDesc { get; set; }
    public int RouteType { get; set; }
    public string? RouteUrl { get; set; }
    public string? RouteColor { get; set; }
    public string? RouteTextColor { get; set; }
    public string? Shortcut { get; set; }
}
