/*
 * Models a journey in vehicle monitoring: MonitoredCall is the current stop and OnwardCalls wraps
 * the later ones, each its own type with largely the same stop fields.
 */
using Prireto.Integration.GTFS.Entities.Enumerations;

namespace Prireto.Integration.GTFS.Domain.API;

/// <summary>
/// Journey of a monitored vehicle with its current and onward calls.
/// </summary>
public class MonitoredVehicleJourneyVehicle
{
    public string? RouteRef { get; set; }
    public string? RouteName { get; set; }
    public string? TripRef { get; set; }
    public string? OperatorRef { get; set; }
    public string? OriginRef { get; set; }
    public string? OriginName { get; set; }
    public string? DestinationRef { get; set; }
    public string? DestinationName { get; set; }
    public string? VehicleRef { get; set; }
    public string? TripScheduleRelationship { get; set; }
    public string? TripHeadSign { get; set; }
    public string? BikesAllowed { get; set; }
    public string? RouteColor { get; set; }
    public string? RouteTextColor { get; set; }
    /// <summary>
    /// RouteType is text here, while Route.RouteType and ConnectionRoute.RouteType are int codes.
    /// </summary>
    public string? RouteType { get; set; }
    public DirectionType DirectionRef { get; set; }
    /// <summary>
    /// OnwardCalls has only a constructor taking the list, so building one needs the list up front.
    /// </summary>
    public OnwardCalls? OnwardCalls { get; set; }
    public MonitoredCallVehicle? MonitoredCall { get; set; }
    public VehicleLocation? VehicleLocation { get; set; }
}
