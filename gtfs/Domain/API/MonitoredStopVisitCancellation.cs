using Prireto.Integration.GTFS.Entities.Enumerations;

namespace Prireto.Integration.GTFS.Domain.API;

/// <summary>
/// A cancelled visit at the monitored stop.
/// </summary>
public class MonitoredStopVisitCancellation
{
    public string? MonitoringRef { get; set; }
    public string? RouteRef { get; set; }
    public DirectionType DirectionRef { get; set; }
    public DateTimeOffset RecordedAtTime { get; set; }
    public FramedVehicleJourneyRef? FramedVehicleJourneyRef { get; set; }
}
