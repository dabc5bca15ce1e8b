namespace Prireto.Integration.GTFS.DataAccess.Domain;

/// <summary>
/// Row of gtfs.trip_endpoint: first and last stop time of one trip.
/// </summary>
public class TripEndpointDto
{
    public long Id { get; set; }
    public long TripPk { get; set; }
    public long FirstStopPk { get; set; }
    public int FirstStopSequence { get; set; }
    public TimeOnly FirstDepartureTime { get; set; }
    public int FirstDepartureSeconds { get; set; }
    public long LastStopPk { get; set; }
    public int LastStopSequence { get; set; }
    public TimeOnly LastArrivalTime { get; set; }
    public int LastArrivalSeconds { get; set; }
}
