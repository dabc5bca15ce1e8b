namespace Prireto.Integration.GTFS.Domain.API;

/// <summary>
/// Visits and cancellations at a stop; MonitoredStopVisitCancellation stays null when there are none.
/// </summary>
public class StopMonitoringDelivery
{
    public DateTimeOffset ResponseTimestamp { get; set; }
    public IList<MonitoredStopVisit>? MonitoredStopVisit { get; set; }
    public IList<MonitoredStopVisitCancellation>? MonitoredStopVisitCancellation { get; set; }
}
