namespace Prireto.Integration.GTFS.Entities.Enumerations;

/// <summary>
/// GTFS calendar_dates.txt exception_type; the name is stored as text.
/// </summary>
public enum ExceptionType
{
    Added = 1,
    Removed = 2
}
