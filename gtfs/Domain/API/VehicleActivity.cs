namespace Prireto.Integration.GTFS.Domain.API;

/// <summary>
/// One monitored vehicle.
/// </summary>
public class VehicleActivity
{
    public DateTimeOffset RecordedAtTime { get; set; }
    public MonitoredVehicleJourneyVehicle? MonitoredVehicleJourney { get; set; }
}
