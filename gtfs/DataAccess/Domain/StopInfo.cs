namespace Prireto.Integration.GTFS.DataAccess.Domain;

/// <summary>
/// The static store's compact stop time of a trip.
/// </summary>
public struct StopInfo
{
    public int StopSequence { get; set; }
    public long StopPk { get; set; }
    public double? ShapeDistTravelled { get; set; }
    public int ArrivalSeconds { get; set; }
    public int DepartureSeconds { get; set; }
}
