using Prireto.Integration.GTFS.Entities.Enumerations;

namespace Prireto.Integration.GTFS.Entities;

/// <summary>
/// GTFS calendar_dates.txt row: a service added or removed on one date.
/// </summary>
public class CalendarDate : GTFSEntity
{
    public string? ServiceId { get; set; }
    public DateOnly Date { get; set; }
    public ExceptionType ExceptionType { get; set; }
}
