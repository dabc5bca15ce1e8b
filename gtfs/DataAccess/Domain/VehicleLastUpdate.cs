using MemoryPack;

namespace Prireto.Integration.GTFS.DataAccess.Domain;

/// <summary>
/// A vehicle's latest position with the stop time updates of its trip; cached with MemoryPack.
/// </summary>
[MemoryPackable]
public partial class VehicleLastUpdate
{
    public VehiclePositionDto Vehicle { get; set; } = new();
    public List<StopTimeUpdateDto> Updates { get; set; } = [];
}
