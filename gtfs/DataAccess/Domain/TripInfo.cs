namespace Prireto.Integration.GTFS.DataAccess.Domain;

/// <summary>
/// A trip with its route and its first and last stop times, built by the static store.
/// </summary>
public class TripInfo
{
    public long FirstStopPk { get; set; }
    public int FirstStopSequence { get; set; }
    public TimeOnly FirstDepartureTime { get; set; }
    public int FirstDepartureSeconds { get; set; }
    public long LastStopPk { get; set; }
    public int LastStopSequence { get; set; }
    public TimeOnly LastArrivalTime { get; set; }
    public int LastArrivalSeconds { get; set; }
    public RouteDto Route { get; set; } = null!;
    public TripDto Trip { get; set; } = null!;
}
