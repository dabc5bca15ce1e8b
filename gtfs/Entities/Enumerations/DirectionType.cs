namespace Prireto.Integration.GTFS.Entities.Enumerations;

/// <summary>
/// Trip direction. GTFS direction_id 0 and 1 map to OneDirection and OppositeDirection, whose
/// names are stored in trip.direction (see TripStopInfoDirection); None = no direction_id.
/// Outbound is the SIRI fallback for a direction id with no member.
/// </summary>
public enum DirectionType
{
    None = -1,
    OneDirection = 0,
    OppositeDirection = 1,
    Outbound = 2
}
