namespace Prireto.Integration.GTFS.Domain.API;

/// <summary>
/// Stop kind to load; the name is compared with the stored location type text.
/// </summary>
public enum StopType
{
    StopPoint = 0,
    Station = 1
}
