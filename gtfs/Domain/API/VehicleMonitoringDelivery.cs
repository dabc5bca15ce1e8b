namespace Prireto.Integration.GTFS.Domain.API;

/// <summary>
/// The vehicle activities of one vehicle monitoring delivery.
/// </summary>
public class VehicleMonitoringDelivery(List<VehicleActivity> vehicleActivities)
{
    public List<VehicleActivity> VehicleActivity { get; set; } = vehicleActivities;
}
