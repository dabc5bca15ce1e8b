/*
 * Describes the current call held in MonitoredVehicleJourneyVehicle.MonitoredCall; it has the stop
 * fields of OnwardCall plus the vehicle's stop status and its location at the stop.
 */
namespace Prireto.Integration.GTFS.Domain.API;

/// <summary>
/// Current call of a monitored vehicle; distance in shape units, delays in seconds.
/// </summary>
public class MonitoredCallVehicle
{
    public string? StopPointRef { get; set; }
    public string? StopPointName { get; set; }
    public string? StopPointPlatformCode { get; set; }
    public string? StopPointPlatformName { get; set; }
    public int StopSequence { get; set; }
    public string? VehicleStopStatus { get; set; }
    public double? RemainingDistance { get; set; }
    /// <summary>
    /// Delays are non-nullable ints, so an unset delay reads as 0, the same as an on-time call;
    /// RemainingDistance and the expected times are nullable instead.
    /// </summary>
    public int ArrivalDelay { get; set; }
    public int DepartureDelay { get; set; }
    public string? StopScheduleRelationship { get; set; }
    public int WheelchairBoarding { get; set; }
    public DateTimeOffset AimedArrivalTime { get; set; }
    public DateTimeOffset AimedDepartureTime { get; set; }
    public DateTimeOffset? ExpectedArrivalTime { get; set; }
    public DateTimeOffset? ExpectedDepartureTime { get; set; }
    public VehicleLocation? VehicleLocationAtStop { get; set; }
}
