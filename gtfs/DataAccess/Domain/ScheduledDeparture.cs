namespace Prireto.Integration.GTFS.DataAccess.Domain;

/// <summary>
/// A scheduled call of a trip at a stop; StopIndex is the call's index in the trip's stop infos.
/// </summary>
public struct ScheduledDeparture
{
    public TripInfo TripInfo { get; set; }
    public int StopIndex { get; set; }
    public int DepartureSeconds { get; set; }
}
