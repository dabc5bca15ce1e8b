/*
 * Extension methods that write a single row of GTFS realtime data into a PostgreSQL binary COPY
 * through an NpgsqlBinaryImporter. There is one method per record kind: trip updates, stop time
 * updates, shape points, alerts, alert entity selectors and vehicle positions. Each kind has a
 * synchronous and an asynchronous form that write the same fields, in the same order, with the
 * same PostgreSQL types. The feed id comes in as a parameter, not from the DTO. No method starts a
 * row or finishes the import, so the caller opens the importer for a COPY whose column list
 * follows the order written here, calls StartRow before each row and calls Complete at the end,
 * since disposing an importer without Complete discards what was written.
 */
using Prireto.Integration.GTFS.DataAccess.Domain;
using Npgsql;

namespace Prireto.Integration.GTFS.DataAccess.PostgreSQL.Writers;

/// <summary>
/// Holds no state and only passes values through to the importer it extends. One importer serves
/// one COPY into one table. Calling methods for two different record kinds on the same importer
/// would put one table's fields into another table's columns.
/// </summary>
public static class GtfsRealtimeWriter
{
    /// <summary>
    /// Writes the fifteen fields of one trip-update row. Binary COPY matches values to columns by
    /// position only, so moving, adding or removing a write needs the same change in the caller's
    /// COPY column list and in WriteTripUpdateAsync.
    /// </summary>
    public static void WriteTripUpdate(this NpgsqlBinaryImporter writer, TripUpdateDto dto, long realtimeFeedId)
    {
        // The record's own id goes first and the feed id second. Some other record kinds order
        // these differently, so each one needs its own column list.
        writer.Write(dto.Id, NpgsqlTypes.NpgsqlDbType.Varchar); // "id"
        writer.Write(realtimeFeedId, NpgsqlTypes.NpgsqlDbType.Bigint); // "realtime_feed_id"
        writer.Write(dto.TripId, NpgsqlTypes.NpgsqlDbType.Varchar); // "trip_id"
        // The vehicle id goes out as bigint here and in the vehicle-position row, so the two
        // tables can be joined on it without a cast.
        writer.Write(dto.VehicleId, NpgsqlTypes.NpgsqlDbType.Bigint); // "vehicle_id"
        writer.Write(dto.RouteId, NpgsqlTypes.NpgsqlDbType.Varchar); // "route_id"
        // The feed's timestamp stays a raw integer in a bigint column; it is not turned into a SQL
        // timestamp.
        writer.Write(dto.Timestamp, NpgsqlTypes.NpgsqlDbType.Bigint); // "timestamp"
        writer.Write(dto.VehicleLabel, NpgsqlTypes.NpgsqlDbType.Varchar); // "vehicle_label"
        writer.Write(dto.VehicleLicensePlate, NpgsqlTypes.NpgsqlDbType.Varchar); // "vehicle_license_plate"
        writer.Write(dto.DirectionId, NpgsqlTypes.NpgsqlDbType.Integer); // "direction_id"
        writer.Write(dto.ScheduleRelationship, NpgsqlTypes.NpgsqlDbType.Varchar); // "schedule_relationship"
        // Start date is written before start time here, as in the vehicle-position row; the
        // entity-selector row uses the opposite order.
        writer.Write(dto.TripStartDate, NpgsqlTypes.NpgsqlDbType.Date); // "trip_start_date"
        writer.Write(dto.TripStartTime, NpgsqlTypes.NpgsqlDbType.Time); // "trip_start_time"
        // Active and Version come right before the creation date in trip updates, alerts and
        // vehicle positions alike.
        writer.Write(dto.Active, NpgsqlTypes.NpgsqlDbType.Boolean); // "active"
        writer.Write(dto.Version, NpgsqlTypes.NpgsqlDbType.Varchar); // "version"
        // The row's creation time is always the last column of the rows that carry it.
        writer.Write(dto.CreateDate, NpgsqlTypes.NpgsqlDbType.Timestamp); // "create_date"
    }

    /// <summary>
    /// Async twin of WriteTripUpdate with the same fifteen fields and order. Any change to one must
    /// be copied to the other, or the two paths will fill different columns.
    /// </summary>
    public static async Task WriteTripUpdateAsync(this NpgsqlBinaryImporter writer, TripUpdateDto dto, long realtimeFeedId)
    {
        // Each write is awaited before the next one starts, because the importer is a single
        // stream and its fields must arrive in column order.
        await writer.WriteAsync(dto.Id, NpgsqlTypes.NpgsqlDbType.Varchar); // "id"
        await writer.WriteAsync(realtimeFeedId, NpgsqlTypes.NpgsqlDbType.Bigint); // "realtime_feed_id"
        await writer.WriteAsync(dto.TripId, NpgsqlTypes.NpgsqlDbType.Varchar); // "trip_id"
        await writer.WriteAsync(dto.VehicleId, NpgsqlTypes.NpgsqlDbType.Bigint); // "vehicle_id"
        await writer.WriteAsync(dto.RouteId, NpgsqlTypes.NpgsqlDbType.Varchar); // "route_id"
        await writer.WriteAsync(dto.Timestamp, NpgsqlTypes.NpgsqlDbType.Bigint); // "timestamp"
        await writer.WriteAsync(dto.VehicleLabel, NpgsqlTypes.NpgsqlDbType.Varchar); // "vehicle_label"
        await writer.WriteAsync(dto.VehicleLicensePlate, NpgsqlTypes.NpgsqlDbType.Varchar); // "vehicle_license_plate"
        await writer.WriteAsync(dto.DirectionId, NpgsqlTypes.NpgsqlDbType.Integer); // "direction_id"
        await writer.WriteAsync(dto.ScheduleRelationship, NpgsqlTypes.NpgsqlDbType.Varchar); // "schedule_relationship"
        await writer.WriteAsync(dto.TripStartDate, NpgsqlTypes.NpgsqlDbType.Date); // "trip_start_date"
        await writer.WriteAsync(dto.TripStartTime, NpgsqlTypes.NpgsqlDbType.Time); // "trip_start_time"
        await writer.WriteAsync(dto.Active, NpgsqlTypes.NpgsqlDbType.Boolean); // "active"
        await writer.WriteAsync(dto.Version, NpgsqlTypes.NpgsqlDbType.Varchar); // "version"
        await writer.WriteAsync(dto.CreateDate, NpgsqlTypes.NpgsqlDbType.Timestamp); // "create_date"
    }

    /// <summary>
    /// Writes the thirteen fields of one stop-time-update row. Unlike the trip-update row, there is
    /// no id column of its own, so the feed id comes first.
    /// </summary>
    public static void WriteStopTimeUpdate(this NpgsqlBinaryImporter writer, StopTimeUpdateDto dto, long realtimeFeedId)
    {
        writer.Write(realtimeFeedId, NpgsqlTypes.NpgsqlDbType.Bigint); // "realtime_feed_id"
        // Delays and uncertainties go out as integer, and the arrival and departure times
        // themselves as bigint. The column types must match, because binary COPY does not convert
        // between integer widths.
        writer.Write(dto.ArrivalDelay, NpgsqlTypes.NpgsqlDbType.Integer); // "arrival_delay"
        writer.Write(dto.ArrivalTime, NpgsqlTypes.NpgsqlDbType.Bigint); // "arrival_time"
        writer.Write(dto.ArrivalUncertainty, NpgsqlTypes.NpgsqlDbType.Integer); // "arrival_uncertainty"
        writer.Write(dto.DepartureDelay, NpgsqlTypes.NpgsqlDbType.Integer); // "departure_delay"
        writer.Write(dto.DepartureTime, NpgsqlTypes.NpgsqlDbType.Bigint); // "departure_time"
        writer.Write(dto.DepartureUncertainty, NpgsqlTypes.NpgsqlDbType.Integer); // "departure_uncertainty"
        writer.Write(dto.ScheduleRelationship, NpgsqlTypes.NpgsqlDbType.Varchar); // "schedule_relationship"
        writer.Write(dto.StopId, NpgsqlTypes.NpgsqlDbType.Varchar); // "stop_id"
        writer.Write(dto.StopSequence, NpgsqlTypes.NpgsqlDbType.Integer); // "stop_sequence"
        writer.Write(dto.TripId, NpgsqlTypes.NpgsqlDbType.Varchar); // "trip_id"
        // Links this row to its trip update through that record's id, which WriteTripUpdate writes
        // as the first column of the trip-update row.
        writer.Write(dto.TripUpdateId, NpgsqlTypes.NpgsqlDbType.Varchar); // "trip_update_id"
        writer.Write(dto.CreateDate, NpgsqlTypes.NpgsqlDbType.Timestamp); // "create_date"
    }
    
    /// <summary>
    /// Async twin of WriteStopTimeUpdate with the same thirteen fields and order; keep the two in
    /// step.
    /// </summary>
    public static async Task WriteStopTimeUpdateAsync(this NpgsqlBinaryImporter writer, StopTimeUpdateDto dto, long realtimeFeedId)
    {
        await writer.WriteAsync(realtimeFeedId, NpgsqlTypes.NpgsqlDbType.Bigint); // "realtime_feed_id"
        await writer.WriteAsync(dto.ArrivalDelay, NpgsqlTypes.NpgsqlDbType.Integer); // "arrival_delay"
        await writer.WriteAsync(dto.ArrivalTime, NpgsqlTypes.NpgsqlDbType.Bigint); // "arrival_time"
        await writer.WriteAsync(dto.ArrivalUncertainty, NpgsqlTypes.NpgsqlDbType.Integer); // "arrival_uncertainty"
        await writer.WriteAsync(dto.DepartureDelay, NpgsqlTypes.NpgsqlDbType.Integer); // "departure_delay"
        await writer.WriteAsync(dto.DepartureTime, NpgsqlTypes.NpgsqlDbType.Bigint); // "departure_time"
        await writer.WriteAsync(dto.DepartureUncertainty, NpgsqlTypes.NpgsqlDbType.Integer); // "departure_uncertainty"
        await writer.WriteAsync(dto.ScheduleRelationship, NpgsqlTypes.NpgsqlDbType.Varchar); // "schedule_relationship"
        await writer.WriteAsync(dto.StopId, NpgsqlTypes.NpgsqlDbType.Varchar); // "stop_id"
        await writer.WriteAsync(dto.StopSequence, NpgsqlTypes.NpgsqlDbType.Integer); // "stop_sequence"
        await writer.WriteAsync(dto.TripId, NpgsqlTypes.NpgsqlDbType.Varchar); // "trip_id"
        await writer.WriteAsync(dto.TripUpdateId, NpgsqlTypes.NpgsqlDbType.Varchar); // "trip_update_id"
        await writer.WriteAsync(dto.CreateDate, NpgsqlTypes.NpgsqlDbType.Timestamp); // "create_date"
    }
    
    /// <summary>
    /// Writes one five-column shape-point row: trip, sequence number and coordinates. It is the
    /// only row kind here where the feed id comes last, so its COPY column list must end with
    /// realtime_feed_id.
    /// </summary>
    public static void WriteNewShape(this NpgsqlBinaryImporter writer, NewShapeDto dto, long realtimeFeedId)
    {
        writer.Write(dto.TripId, NpgsqlTypes.NpgsqlDbType.Varchar); // "trip_id"
        writer.Write(dto.Sequence, NpgsqlTypes.NpgsqlDbType.Integer); // "sequence"
        // Coordinates go out as double precision (float8), so the table columns must be float8 and
        // not numeric or real.
        writer.Write(dto.Latitude, NpgsqlTypes.NpgsqlDbType.Double); // "latitude"
        writer.Write(dto.Longitude, NpgsqlTypes.NpgsqlDbType.Double); // "longitude"
        writer.Write(realtimeFeedId, NpgsqlTypes.NpgsqlDbType.Bigint); // "realtime_feed_id"
    }
    
    /// <summary>
    /// Async twin of WriteNewShape; it also writes the feed id last.
    /// </summary>
    public static async Task WriteNewShapeAsync(this NpgsqlBinaryImporter writer, NewShapeDto dto, long realtimeFeedId)
    {
        await writer.WriteAsync(dto.TripId, NpgsqlTypes.NpgsqlDbType.Varchar); // "trip_id"
        await writer.WriteAsync(dto.Sequence, NpgsqlTypes.NpgsqlDbType.Integer); // "sequence"
        await writer.WriteAsync(dto.Latitude, NpgsqlTypes.NpgsqlDbType.Double); // "latitude"
        await writer.WriteAsync(dto.Longitude, NpgsqlTypes.NpgsqlDbType.Double); // "longitude"
        await writer.WriteAsync(realtimeFeedId, NpgsqlTypes.NpgsqlDbType.Bigint); // "realtime_feed_id"
    }
    
    /// <summary>
    /// Writes the thirteen fields of one alert row, with the alert's own id first and the feed id
    /// second, as in the trip-update row.
    /// </summary>
    public static void WriteAlert(this NpgsqlBinaryImporter writer, AlertDto dto, long realtimeFeedId)
    {
        writer.Write(dto.Id, NpgsqlTypes.NpgsqlDbType.Varchar); // "id"
        writer.Write(realtimeFeedId, NpgsqlTypes.NpgsqlDbType.Bigint); // "realtime_feed_id"
        // The active period's start and end stay raw bigint values. END is a reserved word in
        // PostgreSQL, so the COPY column list must quote "end" or the statement will not parse.
        writer.Write(dto.Start, NpgsqlTypes.NpgsqlDbType.Bigint); // "start"
        writer.Write(dto.End, NpgsqlTypes.NpgsqlDbType.Bigint); // "end"
        writer.Write(dto.Cause, NpgsqlTypes.NpgsqlDbType.Varchar); // "cause"
        // The description, header and URL each go into a single varchar column.
        writer.Write(dto.DescriptionText, NpgsqlTypes.NpgsqlDbType.Varchar); // "description_text"
        writer.Write(dto.Effect, NpgsqlTypes.NpgsqlDbType.Varchar); // "effect"
        writer.Write(dto.HeaderText, NpgsqlTypes.NpgsqlDbType.Varchar); // "header_text"
        writer.Write(dto.SeverityLevel, NpgsqlTypes.NpgsqlDbType.Varchar); // "severity_level"
        writer.Write(dto.Url, NpgsqlTypes.NpgsqlDbType.Varchar); // "url"
        writer.Write(dto.Active, NpgsqlTypes.NpgsqlDbType.Boolean); // "active"
        writer.Write(dto.Version, NpgsqlTypes.NpgsqlDbType.Varchar); // "version"
        writer.Write(dto.CreateDate, NpgsqlTypes.NpgsqlDbType.Timestamp); // "create_date"
    }
    
    /// <summary>
    /// Async twin of WriteAlert with the same thirteen fields and order; keep the two in step.
    /// </summary>
    public static async Task WriteAlertAsync(this NpgsqlBinaryImporter writer, AlertDto dto, long realtimeFeedId)
    {
        await writer.WriteAsync(dto.Id, NpgsqlTypes.NpgsqlDbType.Varchar); // "id"
        await writer.WriteAsync(realtimeFeedId, NpgsqlTypes.NpgsqlDbType.Bigint); // "realtime_feed_id"
        await writer.WriteAsync(dto.Start, NpgsqlTypes.NpgsqlDbType.Bigint); // "start"
        await writer.WriteAsync(dto.End, NpgsqlTypes.NpgsqlDbType.Bigint); // "end"
        await writer.WriteAsync(dto.Cause, NpgsqlTypes.NpgsqlDbType.Varchar); // "cause"
        await writer.WriteAsync(dto.DescriptionText, NpgsqlTypes.NpgsqlDbType.Varchar); // "description_text"
        await writer.WriteAsync(dto.Effect, NpgsqlTypes.NpgsqlDbType.Varchar); // "effect"
        await writer.WriteAsync(dto.HeaderText, NpgsqlTypes.NpgsqlDbType.Varchar); // "header_text"
        await writer.WriteAsync(dto.SeverityLevel, NpgsqlTypes.NpgsqlDbType.Varchar); // "severity_level"
        await writer.WriteAsync(dto.Url, NpgsqlTypes.NpgsqlDbType.Varchar); // "url"
        await writer.WriteAsync(dto.Active, NpgsqlTypes.NpgsqlDbType.Boolean); // "active"
        await writer.WriteAsync(dto.Version, NpgsqlTypes.NpgsqlDbType.Varchar); // "version"
        await writer.WriteAsync(dto.CreateDate, NpgsqlTypes.NpgsqlDbType.Timestamp); // "create_date"
    }
    
    /// <summary>
    /// Writes the thirteen fields of one entity-selector row for an alert. It has no id of its own;
    /// the feed id comes first, then the alert it belongs to.
    /// </summary>
    public static void WriteEntitySelector(this NpgsqlBinaryImporter writer, EntitySelectorDto dto, long realtimeFeedId)
    {
        writer.Write(realtimeFeedId, NpgsqlTypes.NpgsqlDbType.Bigint); // "realtime_feed_id"
        // Refers back to the alert id that WriteAlert writes as the first column of the alert row.
        writer.Write(dto.AlertId, NpgsqlTypes.NpgsqlDbType.Varchar); // "alert_id"
        writer.Write(dto.AgencyId, NpgsqlTypes.NpgsqlDbType.Varchar); // "agency_id"
        writer.Write(dto.RouteId, NpgsqlTypes.NpgsqlDbType.Varchar); // "route_id"
        writer.Write(dto.RouteType, NpgsqlTypes.NpgsqlDbType.Varchar); // "route_type"
        writer.Write(dto.StopId, NpgsqlTypes.NpgsqlDbType.Varchar); // "stop_id"
        writer.Write(dto.TripId, NpgsqlTypes.NpgsqlDbType.Varchar); // "trip_id"
        writer.Write(dto.TripRouteId, NpgsqlTypes.NpgsqlDbType.Varchar); // "trip_route_id"
        writer.Write(dto.DirectionId, NpgsqlTypes.NpgsqlDbType.Integer); // "direction_id"
        // Start time comes before start date in this row, the reverse of the trip-update and
        // vehicle-position rows. This table's COPY column list must follow this order, or the time
        // and date values will be rejected or land in the wrong column.
        writer.Write(dto.TripStartTime, NpgsqlTypes.NpgsqlDbType.Time); // "trip_start_time"
        writer.Write(dto.TripStartDate, NpgsqlTypes.NpgsqlDbType.Date); // "trip_start_date"
        writer.Write(dto.ScheduleRelationship, NpgsqlTypes.NpgsqlDbType.Varchar); // "schedule_relationship"
        writer.Write(dto.CreateDate, NpgsqlTypes.NpgsqlDbType.Timestamp); // "create_date"
    }
    
    /// <summary>
    /// Async twin of WriteEntitySelector; it keeps the same time-then-date order.
    /// </summary>
    public static async Task WriteEntitySelectorAsync(this NpgsqlBinaryImporter writer, EntitySelectorDto dto, long realtimeFeedId)
    {
        await writer.WriteAsync(realtimeFeedId, NpgsqlTypes.NpgsqlDbType.Bigint); // "realtime_feed_id"
        await writer.WriteAsync(dto.AlertId, NpgsqlTypes.NpgsqlDbType.Varchar); // "alert_id"
        await writer.WriteAsync(dto.AgencyId, NpgsqlTypes.NpgsqlDbType.Varchar); // "agency_id"
        await writer.WriteAsync(dto.RouteId, NpgsqlTypes.NpgsqlDbType.Varchar); // "route_id"
        await writer.WriteAsync(dto.RouteType, NpgsqlTypes.NpgsqlDbType.Varchar); // "route_type"
        await writer.WriteAsync(dto.StopId, NpgsqlTypes.NpgsqlDbType.Varchar); // "stop_id"
        await writer.WriteAsync(dto.TripId, NpgsqlTypes.NpgsqlDbType.Varchar); // "trip_id"
        await writer.WriteAsync(dto.TripRouteId, NpgsqlTypes.NpgsqlDbType.Varchar); // "trip_route_id"
        await writer.WriteAsync(dto.DirectionId, NpgsqlTypes.NpgsqlDbType.Integer); // "direction_id"
        // Start time before start date, matching the synchronous method above.
        await writer.WriteAsync(dto.TripStartTime, NpgsqlTypes.NpgsqlDbType.Time); // "trip_start_time"
        await writer.WriteAsync(dto.TripStartDate, NpgsqlTypes.NpgsqlDbType.Date); // "trip_start_date"
        await writer.WriteAsync(dto.ScheduleRelationship, NpgsqlTypes.NpgsqlDbType.Varchar); // "schedule_relationship"
        await writer.WriteAsync(dto.CreateDate, NpgsqlTypes.NpgsqlDbType.Timestamp); // "create_date"
    }
    
    /// <summary>
    /// Writes the twenty-three fields of one vehicle-position row, the widest row here. The feed id
    /// comes first and there is no id column of its own.
    /// </summary>
    public static void WriteVehiclePosition(this NpgsqlBinaryImporter writer, VehiclePositionDto dto, long realtimeFeedId)
    {
        writer.Write(realtimeFeedId, NpgsqlTypes.NpgsqlDbType.Bigint); // "realtime_feed_id"
        writer.Write(dto.VehicleId, NpgsqlTypes.NpgsqlDbType.Bigint); // "vehicle_id"
        writer.Write(dto.VehicleLabel, NpgsqlTypes.NpgsqlDbType.Varchar); // "vehicle_label"
        writer.Write(dto.VehicleLicensePlate, NpgsqlTypes.NpgsqlDbType.Varchar); // "vehicle_license_plate"
        writer.Write(dto.StopId, NpgsqlTypes.NpgsqlDbType.Varchar); // "stop_id"
        writer.Write(dto.CurrentStatus, NpgsqlTypes.NpgsqlDbType.Varchar); // "current_status"
        // The five position values (latitude, longitude, bearing, odometer, speed) all go out as
        // double precision, so each matching column must be float8.
        writer.Write(dto.PositionLatitude, NpgsqlTypes.NpgsqlDbType.Double); // "position_latitude"    
        writer.Write(dto.PositionLongitude, NpgsqlTypes.NpgsqlDbType.Double); // "position_longitude"  
        writer.Write(dto.PositionBearing, NpgsqlTypes.NpgsqlDbType.Double); // "position_bearing"
        writer.Write(dto.PositionOdometer, NpgsqlTypes.NpgsqlDbType.Double); // "position_odometer"
        writer.Write(dto.PositionSpeed, NpgsqlTypes.NpgsqlDbType.Double); // "position_speed"
        writer.Write(dto.TripId, NpgsqlTypes.NpgsqlDbType.Varchar); // "trip_id"
        writer.Write(dto.TripRouteId, NpgsqlTypes.NpgsqlDbType.Varchar); // "trip_route_id"
        // The column here is trip_direction_id, not direction_id as in the trip-update and
        // entity-selector rows, so a shared column list cannot be reused.
        writer.Write(dto.TripDirectionId, NpgsqlTypes.NpgsqlDbType.Integer); // "trip_direction_id"
        // Start date before start time, the same order as the trip-update row.
        writer.Write(dto.TripStartDate, NpgsqlTypes.NpgsqlDbType.Date); // "trip_start_date"
        writer.Write(dto.TripStartTime, NpgsqlTypes.NpgsqlDbType.Time); // "trip_start_time"
        writer.Write(dto.Timestamp, NpgsqlTypes.NpgsqlDbType.Bigint); // "timestamp"
        writer.Write(dto.CurrentStopSequence, NpgsqlTypes.NpgsqlDbType.Integer); // "current_stop_sequence"
        writer.Write(dto.OccupancyStatus, NpgsqlTypes.NpgsqlDbType.Varchar); // "occupancy_status"
        writer.Write(dto.CongestionLevel, NpgsqlTypes.NpgsqlDbType.Varchar); // "congestion_level"
        writer.Write(dto.Active, NpgsqlTypes.NpgsqlDbType.Boolean); // "active"
        writer.Write(dto.Version, NpgsqlTypes.NpgsqlDbType.Varchar); // "version"
        writer.Write(dto.CreateDate, NpgsqlTypes.NpgsqlDbType.Timestamp); // "create_date"
    }
    
    /// <summary>
    /// Async twin of WriteVehiclePosition with the same twenty-three fields and order; keep the two
    /// in step.
    /// </summary>
    public static async Task WriteVehiclePositionAsync(this NpgsqlBinaryImporter writer, VehiclePositionDto dto, long realtimeFeedId)
    {
        await writer.WriteAsync(realtimeFeedId, NpgsqlTypes.NpgsqlDbType.Bigint); // "realtime_feed_id"
        await writer.WriteAsync(dto.VehicleId, NpgsqlTypes.NpgsqlDbType.Bigint); // "vehicle_id"
        await writer.WriteAsync(dto.VehicleLabel, NpgsqlTypes.NpgsqlDbType.Varchar); // "vehicle_label"
        await writer.WriteAsync(dto.VehicleLicensePlate, NpgsqlTypes.NpgsqlDbType.Varchar); // "vehicle_license_plate"
        await writer.WriteAsync(dto.StopId, NpgsqlTypes.NpgsqlDbType.Varchar); // "stop_id"
        await writer.WriteAsync(dto.CurrentStatus, NpgsqlTypes.NpgsqlDbType.Varchar); // "current_status"
        await writer.WriteAsync(dto.PositionLatitude, NpgsqlTypes.NpgsqlDbType.Double); // "position_latitude"    
        await writer.WriteAsync(dto.PositionLongitude, NpgsqlTypes.NpgsqlDbType.Double); // "position_longitude"  
        await writer.WriteAsync(dto.PositionBearing, NpgsqlTypes.NpgsqlDbType.Double); // "position_bearing"
        await writer.WriteAsync(dto.PositionOdometer, NpgsqlTypes.NpgsqlDbType.Double); // "position_odometer"
        await writer.WriteAsync(dto.PositionSpeed, NpgsqlTypes.NpgsqlDbType.Double); // "position_speed"
        await writer.WriteAsync(dto.TripId, NpgsqlTypes.NpgsqlDbType.Varchar); // "trip_id"
        await writer.WriteAsync(dto.TripRouteId, NpgsqlTypes.NpgsqlDbType.Varchar); // "trip_route_id"
        await writer.WriteAsync(dto.TripDirectionId, NpgsqlTypes.NpgsqlDbType.Integer); // "trip_direction_id"
        await writer.WriteAsync(dto.TripStartDate, NpgsqlTypes.NpgsqlDbType.Date); // "trip_start_date"
        await writer.WriteAsync(dto.TripStartTime, NpgsqlTypes.NpgsqlDbType.Time); // "trip_start_time"
        await writer.WriteAsync(dto.Timestamp, NpgsqlTypes.NpgsqlDbType.Bigint); // "timestamp"
        await writer.WriteAsync(dto.CurrentStopSequence, NpgsqlTypes.NpgsqlDbType.Integer); // "current_stop_sequence"
        await writer.WriteAsync(dto.OccupancyStatus, NpgsqlTypes.NpgsqlDbType.Varchar); // "occupancy_status"
        await writer.WriteAsync(dto.CongestionLevel, NpgsqlTypes.NpgsqlDbType.Varchar); // "congestion_level"
        await writer.WriteAsync(dto.Active, NpgsqlTypes.NpgsqlDbType.Boolean); // "active"
        await writer.WriteAsync(dto.Version, NpgsqlTypes.NpgsqlDbType.Varchar); // "version"
        // The creation date closes the row. After this the caller must call StartRow again before
        // writing the next vehicle position.
        await writer.WriteAsync(dto.CreateDate, NpgsqlTypes.NpgsqlDbType.Timestamp); // "create_date"
    }
}
