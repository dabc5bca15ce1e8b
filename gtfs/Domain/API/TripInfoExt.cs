/*
 * Holds one trip with its route fields and the sequence, id, name and time of its first and last
 * stops; nothing is checked.
 */
namespace Prireto.Integration.GTFS.Domain.API;

/// <summary>
/// Row of gtfs.trip_info: a trip with its route and first and last stops.
/// </summary>
public class TripInfoExt
{
    public string? TripId { get; set; }
    public string? RouteId { get; set; }
    public string? TripName { get; set; }
    public string? BikesAllowed { get; set; }
    public string? TripHeadsign { get; set; }
    /// <summary>
    /// Numeric here, whereas the entity Trip keeps BlockId as text.
    /// </summary>
    public long? BlockId { get; set; }
    public string? AgencyId { get; set; }
    public string? RouteShortName { get; set; }
    public string? RouteLongName { get; set; }
    public string? RouteColor { get; set; }
    public string? RouteTextColor { get; set; }
    public string? RouteDescription { get; set; }
    public int FirstStopSequence { get; set; }
    public string? FirstStopId { get; set; }
    /// <summary>
    /// TimeOnly stops at 23:59:59, so unlike TimeOfDay it cannot hold a service time past midnight
    /// such as 25:10.
    /// </summary>
    public TimeOnly FirstDepartureTime { get; set; }
    public string? FirstStopName { get; set; }
    public int LastStopSequence { get; set; }
    public string? LastStopId { get; set; }
    public TimeOnly LastArrivalTime { get; set; }
    public string? LastStopName { get; set; }
}
