namespace Prireto.Integration.GTFS.Domain.API;

/// <summary>
/// Call at the monitored stop in a stop monitoring visit; delays in seconds.
/// </summary>
public class MonitoredCallStop
{
    public string? StopScheduleRelationship { get; set; }
    public string? StopPointRef { get; set; }
    public string? StopPointName { get; set; }
    public DateTimeOffset AimedArrivalTime { get; set; }
    public DateTimeOffset? ExpectedArrivalTime { get; set; }
    public int ArrivalDelay { get; set; }
    public DateTimeOffset AimedDepartureTime { get; set; }
    public DateTimeOffset? ExpectedDepartureTime { get; set; }
    public int DepartureDelay { get; set; }
    public bool VehicleAtStop { get; set; }
}
