namespace Prireto.Integration.GTFS.Domain.API;

/// <summary>
/// Vehicle monitoring response.
/// </summary>
public class VehicleMonitoring
{
    public GtfsVehicle? Gtfs { get; set; }
}
