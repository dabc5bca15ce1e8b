namespace Prireto.Integration.GTFS.Domain.API;

/// <summary>
/// Stop monitoring payload.
/// </summary>
public class GtfsStop
{
    public ServiceDeliveryStop? ServiceDelivery { get; set; }
}
