/*
 * Holds one vehicle position row of a realtime save. It is also the vehicle part of
 * VehicleLastUpdate, which is cached with MemoryPack. The class is partial so that the MemoryPack
 * source generator can add its serializer. GetColumnList sets the COPY column order, which leaves
 * out Id, StopPk, TripPk and RoutePk.
 */
using MemoryPack;

namespace Prireto.Integration.GTFS.DataAccess.Domain;

/// <summary>
/// Row of gtfs.vehicle_position; Timestamp is the raw unix seconds of the feed.
/// </summary>
[MemoryPackable]
public partial class VehiclePositionDto
{
    /// <summary>
    /// Not in GetColumnList, so a COPY does not write it.
    /// </summary>
    public long Id { get; set; }
    public long RealtimeFeedId { get; set; }
    public long VehicleId { get; set; }
    public string? VehicleLabel { get; set; }
    public string? VehicleLicensePlate { get; set; }
    public string? StopId { get; set; }
    /// <summary>
    /// StopPk, TripPk and RoutePk are not COPY columns; only the text ids are written.
    /// </summary>
    public long? StopPk { get; set; }
    public string? CurrentStatus { get; set; }
    /// <summary>
    /// Nullable, so a vehicle with no fix is stored as null rather than 0.
    /// </summary>
    public double? PositionLatitude { get; set; }
    public double? PositionLongitude { get; set; }
    public double? PositionBearing { get; set; }
    public double? PositionOdometer { get; set; }
    public double? PositionSpeed { get; set; }
    public string? TripId { get; set; }
    public long? TripPk { get; set; }
    public int? TripDirectionId { get; set; }
    public string? TripRouteId { get; set; }
    public long? RoutePk { get; set; }
    public DateOnly? TripStartDate { get; set; }
    public TimeOnly? TripStartTime { get; set; }
    /// <summary>
    /// Holds raw unix seconds as in the feed, unlike CreateDate, which is a local DateTime.
    /// </summary>
    public long? Timestamp { get; set; }
    public int? CurrentStopSequence { get; set; }
    public string? OccupancyStatus { get; set; }
    public string? CongestionLevel { get; set; }
    public bool Active { get; set; }
    public string? Version { get; set; }
    /// <summary>
    /// Set to local time when the object is built, and written last, as create_date.
    /// </summary>
    public DateTime CreateDate { get; set; } = DateTime.Now;

    /// <summary>COPY column list in the order GtfsRealtimeWriter.WriteVehiclePosition writes.</summary>
    public static string GetColumnList() =>
        "realtime_feed_id, vehicle_id, vehicle_label, vehicle_license_plate, stop_id, current_status, position_latitude, position_longitude, position_bearing, position_odometer, position_speed, trip_id, trip_route_id, trip_direction_id, trip_start_date, trip_start_time, timestamp, current_stop_sequence, occupancy_status, congestion_level, active, version, create_date";
}
