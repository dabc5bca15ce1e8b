namespace Prireto.Integration.GTFS.DataAccess.Domain;

/// <summary>
/// Row of gtfs.calendar, one per service; Id is the generated key.
/// </summary>
public class CalendarDto
{
    /// <summary>Run before the COPY: keeps the old keys and empties the table.</summary>
    public const string BeforeInsertSql =
        "DROP TABLE IF EXISTS pg_temp.calendar_keys; CREATE TEMP TABLE calendar_keys AS SELECT service_id, id FROM gtfs.calendar; DELETE FROM gtfs.calendar;";

    /// <summary>Run after the COPY: services seen before get their old key back.</summary>
    public const string AfterInsertSql =
        "UPDATE gtfs.calendar t SET id = k.id FROM calendar_keys k WHERE t.service_id = k.service_id; DROP TABLE calendar_keys;";

    public long Id { get; set; }
    public string ServiceId { get; set; } = "";
    public bool Monday { get; set; }
    public bool Tuesday { get; set; }
    public bool Wednesday { get; set; }
    public bool Thursday { get; set; }
    public bool Friday { get; set; }
    public bool Saturday { get; set; }
    public bool Sunday { get; set; }
    public DateOnly StartDate { get; set; }
    public DateOnly EndDate { get; set; }
}
