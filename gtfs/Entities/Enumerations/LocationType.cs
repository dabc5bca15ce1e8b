namespace Prireto.Integration.GTFS.Entities.Enumerations;

/// <summary>
/// GTFS stops.txt location_type; the name is stored as text.
/// </summary>
public enum LocationType
{
    Stop = 0,
    Station = 1,
    EntranceExit = 2,
    GenericNode = 3,
    BoardingArea = 4
}
