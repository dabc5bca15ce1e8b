/*
 * Models the journey inside a MonitoredStopVisit, seen from the monitored stop: its MonitoredCall
 * is a MonitoredCallStop, unlike the vehicle-side journey, which uses MonitoredCallVehicle and
 * onward calls.
 */
using Prireto.Integration.GTFS.Entities.Enumerations;

namespace Prireto.Integration.GTFS.Domain.API;

/// <summary>
/// Journey of the vehicle in a stop monitoring visit.
/// </summary>
public class MonitoredVehicleJourneyStop
{
    public string? RouteRef { get; set; }
    public DirectionType DirectionRef { get; set; }
    public string? PublishedRouteName { get; set; }
    public string? OperatorRef { get; set; }
    public string? OriginRef { get; set; }
    public string? OriginName { get; set; }
    public string? DestinationRef { get; set; }
    public string? DestinationName { get; set; }
    public string? InCongestion { get; set; }
    /// <summary>
    /// Bearing is a non-nullable double, so an unset bearing reads as 0, the same value as due
    /// north.
    /// </summary>
    public double Bearing { get; set; }
    public string? Occupancy { get; set; }
    public string? VehicleRef { get; set; }
    public MonitoredCallStop? MonitoredCall { get; set; }
    public FramedVehicleJourneyRef? FramedVehicleJourneyRef { get; set; }
    public VehicleLocation? VehicleLocation { get; set; }
}
