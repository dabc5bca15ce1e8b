namespace Prireto.Integration.GTFS.Domain.API;

/// <summary>
/// Trip direction names as stored in trip.direction (the DirectionType names of GTFS direction_id
/// 0 and 1).
/// </summary>
public enum TripStopInfoDirection
{
    OneDirection = 0,
    OppositeDirection = 1
}
