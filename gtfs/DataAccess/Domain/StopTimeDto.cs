namespace Prireto.Integration.GTFS.DataAccess.Domain;

/// <summary>
/// Row of gtfs.stop_time; the *Seconds values may pass 24 h, the TimeOnly values wrap.
/// </summary>
public class StopTimeDto
{
    /// <summary>Run before the COPY: a new import replaces all rows.</summary>
    public const string BeforeInsertSql = "DELETE FROM gtfs.stop_time;";

    /// <summary>Nothing to run after the COPY.</summary>
    public const string AfterInsertSql = "";

    public string TripId { get; set; } = "";
    public long TripPk { get; set; }
    public string? StopId { get; set; }
    public long StopPk { get; set; }

    /// <summary>EF navigation to the stop through StopId.</summary>
    public StopDto? Stop { get; set; }

    public int StopSequence { get; set; }
    public string? StopHeadsign { get; set; }
    public TimeOnly ArrivalTime { get; set; }
    public int ArrivalSeconds { get; set; }
    public TimeOnly DepartureTime { get; set; }
    public int DepartureSeconds { get; set; }
    public string? PickupType { get; set; }
    public string? DropOffType { get; set; }
    public double? ShapeDistTravelled { get; set; }
    public string? TimepointType { get; set; }
}
