/*
 * Holds one stop time update of a realtime feed. It is MemoryPackable, so it can be serialized
 * inside a cached VehicleLastUpdate, and it is also a row for the COPY into gtfs.stop_time_update.
 * The writer must emit the thirteen columns of GetColumnList in that exact order.
 */
using MemoryPack;

namespace Prireto.Integration.GTFS.DataAccess.Domain;

/// <summary>
/// Row of gtfs.stop_time_update; TripUpdateId is the trip update's feed id, times are unix seconds.
/// </summary>
[MemoryPackable]
public partial class StopTimeUpdateDto
{
    /// <summary>
    /// Id, StopPk and TripUpdatePk are not in the COPY column list, so a COPY does not set them
    /// from this object.
    /// </summary>
    public long Id { get; set; }
    public long RealtimeFeedId { get; set; }
    public int? StopSequence { get; set; }
    public string? StopId { get; set; }
    public long? StopPk { get; set; }
    public int? ArrivalDelay { get; set; }
    public long? ArrivalTime { get; set; }
    public int? ArrivalUncertainty { get; set; }
    public int? DepartureDelay { get; set; }
    public long? DepartureTime { get; set; }
    public int? DepartureUncertainty { get; set; }
    public string? ScheduleRelationship { get; set; }
    public string? TripId { get; set; }
    public string? TripUpdateId { get; set; }
    public long TripUpdatePk { get; set; }
    /// <summary>
    /// Defaults to local time (DateTime.Now) when the object is built, not UTC.
    /// </summary>
    public DateTime CreateDate { get; set; } = DateTime.Now;

    /// <summary>COPY column list in the order GtfsRealtimeWriter.WriteStopTimeUpdate writes.</summary>
    public static string GetColumnList() =>
        "realtime_feed_id, arrival_delay, arrival_time, arrival_uncertainty, departure_delay, departure_time, departure_uncertainty, schedule_relationship, stop_id, stop_sequence, trip_id, trip_update_id, create_date";
}
