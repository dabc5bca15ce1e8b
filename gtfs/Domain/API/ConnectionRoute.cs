/*
 * Carries one connecting departure returned by LoadConnectionRoutes; the class holds no logic, and
 * every property is set one by one.
 */
namespace Prireto.Integration.GTFS.Domain.API;

/// <summary>
/// A connecting departure at a stop; times of day, delays in seconds.
/// </summary>
public class ConnectionRoute
{
    public string? AgencyId { get; set; }
    public string? AgencyName { get; set; }
    public string? RouteId { get; set; }
    public string? RouteShortName { get; set; }
    public string? RouteLongName { get; set; }
    public int RouteType { get; set; }
    public string? TripId { get; set; }
    public string? StopId { get; set; }
    public int StopSequence { get; set; }
    /// <summary>
    /// Aimed times are non-nullable TimeOnly, so an unset one reads as 00:00, while the expected
    /// times and both delays stay null when unset.
    /// </summary>
    public TimeOnly AimedArrivalTime { get; set; }
    public TimeOnly? ExpectedArrivalTime { get; set; }
    public int? ArrivalDelay { get; set; }
    public TimeOnly AimedDepartureTime { get; set; }
    public TimeOnly? ExpectedDepartureTime { get; set; }
    public int? DepartureDelay { get; set; }
    public int MinTransferTime { get; set; }
}
