namespace Prireto.Integration.GTFS.Domain.API;

/// <summary>
/// Route of a vehicle monitoring connection.
/// </summary>
public class VehicleMonitoringConnectionRoute
{
    public string? RouteRef { get; set; }
    public string? RouteName { get; set; }
    public string? RouteShortName { get; set; }
    public string? RouteType { get; set; }
}
