namespace Prireto.Integration.GTFS.Entities;

/// <summary>
/// GTFS calendar.txt row: weekly service pattern of a service id.
/// </summary>
public class Calendar : GTFSEntity
{
    public string? ServiceId { get; set; }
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
