namespace Prireto.Integration.GTFS.Domain.API;

/// <summary>
/// Service delivery of a stop monitoring response.
/// </summary>
public class ServiceDeliveryStop
{
    public DateTimeOffset ResponseTimestamp { get; set; }
    public string? ProducerRef { get; set; }
    public StopMonitoringDelivery? StopMonitoringDelivery { get; set; }
}
