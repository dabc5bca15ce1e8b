namespace Prireto.Integration.GTFS.Entities.Enumerations;

/// <summary>
/// GTFS trips.txt bikes_allowed; None = no information.
/// </summary>
public enum BikesAllowed
{
    None = 0,
    Allowed = 1,
    NotAllowed = 2
}
