/*
 * Holds one trip update entity from a realtime save, linked to its save by RealtimeFeedId.
 * GetColumnList gives the order in which the writer streams rows into a COPY. The list leaves out
 * TripUpdatePk, TripPk and RoutePk, so a COPY writes only the text trip and route ids.
 */
namespace Prireto.Integration.GTFS.DataAccess.Domain;

/// <summary>
/// Row of gtfs.trip_update; Id is the feed entity id, repeated once per feed.
/// </summary>
public class TripUpdateDto
{
    /// <summary>
    /// Not in GetColumnList, so a COPY does not write it.
    /// </summary>
    public long TripUpdatePk { get; set; }
    public string Id { get; set; } = "";
    /// <summary>
    /// Written as realtime_feed_id; the same entity Id can appear again under each save.
    /// </summary>
    public long RealtimeFeedId { get; set; }
    public string? TripId { get; set; }
    /// <summary>
    /// TripPk and RoutePk are not COPY columns.
    /// </summary>
    public long? TripPk { get; set; }
    public long VehicleId { get; set; }
    public string? RouteId { get; set; }
    public long? RoutePk { get; set; }
    public long? Timestamp { get; set; }
    public string? VehicleLabel { get; set; }
    public string? VehicleLicensePlate { get; set; }
    public int DirectionId { get; set; }
    public string? ScheduleRelationship { get; set; }
    public DateOnly? TripStartDate { get; set; }
    public TimeOnly? TripStartTime { get; set; }
    public bool Active { get; set; }
    public string? Version { get; set; }
    /// <summary>
    /// Set to local time when the object is built, and written last, as create_date.
    /// </summary>
    public DateTime CreateDate { get; set; } = DateTime.Now;

    /// <summary>COPY column list in the order GtfsRealtimeWriter.WriteTripUpdate writes.</summary>
    public static string GetColumnList() =>
        "id, realtime_feed_id, trip_id, vehicle_id, route_id, timestamp, vehicle_label, vehicle_license_plate, direction_id, schedule_relationship, trip_start_date, trip_start_time, active, version, create_date";
}
