namespace Prireto.Integration.GTFS.DataAccess.Domain;

/// <summary>
/// Row of gtfs.calendar_date; ExceptionType holds the enum name ("Added" = service runs).
/// </summary>
public class CalendarDateDto
{
    /// <summary>Run before the COPY: a new import replaces all rows.</summary>
    public const string BeforeInsertSql = "DELETE FROM gtfs.calendar_date;";

    /// <summary>Nothing to run after the COPY.</summary>
    public const string AfterInsertSql = "";

    public long Id { get; set; }
    public string ServiceId { get; set; } = "";
    public DateOnly Date { get; set; }
    public string? ExceptionType { get; set; }
    public long? CalendarPk { get; set; }
}
