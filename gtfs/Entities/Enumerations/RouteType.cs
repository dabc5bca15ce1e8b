namespace Prireto.Integration.GTFS.Entities.Enumerations;

/// <summary>
/// GTFS route_type with the GTFS codes as values; the name is stored as text.
/// </summary>
public enum RouteType
{
    Tram = 0,
    Subway = 1,
    Rail = 2,
    Bus = 3,
    Ferry = 4,
    CableTram = 5,
    AerialLift = 6,
    Funicular = 7,
    Trolleybus = 11,
    Monorail = 12
}
