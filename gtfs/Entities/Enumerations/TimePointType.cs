namespace Prireto.Integration.GTFS.Entities.Enumerations;

/// <summary>
/// GTFS stop_times.txt timepoint.
/// </summary>
public enum TimePointType
{
    Approximate = 0,
    Exact = 1
}
