namespace Prireto.Integration.GTFS.Domain.API;

/// <summary>
/// Realtime data states of one vehicle.
/// </summary>
public class GtfsRtState
{
    public string? VehicleId { get; set; }
    public List<GtfsRtStateData> States { get; set; } = [];
}
