namespace Prireto.Integration.GTFS.Entities.Enumerations;

/// <summary>
/// GTFS trips.txt wheelchair_accessible; None = no information.
/// </summary>
public enum WheelchairAccessibilityType
{
    None = 0,
    Accessible = 1,
    NotAccessible = 2
}
