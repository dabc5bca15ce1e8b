namespace Prireto.Integration.GTFS.Domain.API;

/// <summary>
/// Service delivery of a vehicle monitoring response.
/// </summary>
public class ServiceDeliveryVehicle
{
    public DateTimeOffset ResponseTimestamp { get; set; }
    public string? ProducerRef { get; set; }
    public List<VehicleMonitoringDelivery>? VehicleMonitoringDelivery { get; set; }
}
