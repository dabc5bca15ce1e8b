namespace Prireto.Integration.GTFS.Domain.API;

/// <summary>
/// Vehicle monitoring payload.
/// </summary>
public class GtfsVehicle
{
    public string? Version { get; set; }
    public ServiceDeliveryVehicle? ServiceDelivery { get; set; }
}
