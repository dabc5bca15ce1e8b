namespace Prireto.Integration.GTFS.Entities.Enumerations;

/// <summary>
/// GTFS stop_times.txt drop_off_type.
/// </summary>
public enum DropOffType
{
    Regular = 0,
    NoDropOff = 1,
    PhoneAgency = 2,
    CoordinateWithDriver = 3
}
