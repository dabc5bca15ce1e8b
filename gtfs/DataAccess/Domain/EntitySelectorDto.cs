/*
 * Describes one entity an alert applies to, such as an agency, a route, a stop or a trip. Each one
 * is held as its text id, and most also have a generated key. GetColumnList names the columns a
 * COPY writes, and it holds only the text ids, never the *Pk keys.
 */
namespace Prireto.Integration.GTFS.DataAccess.Domain;

/// <summary>
/// Row of gtfs.entity_selector: one entity an alert applies to.
/// </summary>
public class EntitySelectorDto
{
    /// <summary>
    /// Not in GetColumnList, so a COPY does not write it.
    /// </summary>
    public long Id { get; set; }
    public string? AlertId { get; set; }
    /// <summary>
    /// Not among the COPY columns; alert_id carries the link instead.
    /// </summary>
    public long AlertPk { get; set; }
    public string? AgencyId { get; set; }
    public long? AgencyPk { get; set; }
    public string? RouteId { get; set; }
    public string? RouteType { get; set; }
    /// <summary>
    /// The *Pk keys here are not among the COPY columns.
    /// </summary>
    public long? RoutePk { get; set; }
    public string? StopId { get; set; }
    public long? StopPk { get; set; }
    public string? TripId { get; set; }
    public long? TripPk { get; set; }
    public string? TripRouteId { get; set; }
    public int? DirectionId { get; set; }
    public TimeOnly? TripStartTime { get; set; }
    public DateOnly? TripStartDate { get; set; }
    public string? ScheduleRelationship { get; set; }
    /// <summary>
    /// Set to local time when the object is built, and written as create_date.
    /// </summary>
    public DateTime CreateDate { get; set; } = DateTime.Now;

    /// <summary>COPY column list in the order GtfsRealtimeWriter.WriteEntitySelector writes.</summary>
    public static string GetColumnList() =>
        "realtime_feed_id, alert_id, agency_id, route_id, route_type, stop_id, trip_id, trip_route_id, direction_id, trip_start_time, trip_start_date, schedule_relationship, create_date";
}
