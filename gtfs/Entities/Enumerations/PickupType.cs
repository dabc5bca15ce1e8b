namespace Prireto.Integration.GTFS.Entities.Enumerations;

/// <summary>
/// GTFS stop_times.txt pickup_type.
/// </summary>
public enum PickupType
{
    Regular = 0,
    NoPickup = 1,
    PhoneAgency = 2,
    CoordinateWithDriver = 3
}
