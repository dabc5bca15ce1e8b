namespace Prireto.Integration.GTFS.Domain.API;

/// <summary>
/// One vehicle visiting the monitored stop.
/// </summary>
public class MonitoredStopVisit
{
    public string? MonitoringRef { get; set; }
    public DateTimeOffset RecordedAtTime { get; set; }
    public MonitoredVehicleJourneyStop? MonitoredVehicleJourney { get; set; }
}
