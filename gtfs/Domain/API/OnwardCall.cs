/*
 * A later stop of the journey, listed in OnwardCalls; it repeats the stop fields of
 * MonitoredCallVehicle without the stop status or the location at the stop.
 */
namespace Prireto.Integration.GTFS.Domain.API;

/// <summary>
/// A later call of a monitored vehicle.
/// </summary>
public class OnwardCall
{
    public string? StopPointRef { get; set; }
    public string? StopPointName { get; set; }
    public string? StopPointPlatformCode { get; set; }
    public string? StopPointPlatformName { get; set; }
    public int StopSequence { get; set; }
    public double? RemainingDistance { get; set; }
    public int WheelchairBoarding { get; set; }
    public string? StopScheduleRelationship { get; set; }
    /// <summary>
    /// As in MonitoredCallVehicle, delays read as 0 when unset, while the expected times stay null.
    /// </summary>
    public int ArrivalDelay { get; set; }
    public int DepartureDelay { get; set; }
    public DateTimeOffset AimedArrivalTime { get; set; }
    public DateTimeOffset AimedDepartureTime { get; set; }
    public DateTimeOffset? ExpectedArrivalTime { get; set; }
    public DateTimeOffset? ExpectedDepartureTime { get; set; }
}
