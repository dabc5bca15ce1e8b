namespace Prireto.Integration.GTFS.DataAccess.Domain;

/// <summary>
/// Row of gtfs.realtime_feed, one per realtime save; the raw payloads are not stored.
/// </summary>
public class RealTimeFeedDto
{
    public long Id { get; set; }
    public string? Incrementality { get; set; }
    public DateTime Timestamp { get; set; }
    public string? GtfsRealtimeVersionVp { get; set; }
    public string? GtfsRealtimeVersionTu { get; set; }
    public long? TimestampVp { get; set; }
    public long? TimestampTu { get; set; }
    public string? IncrementalityVp { get; set; }
    public string? IncrementalityTu { get; set; }
    public byte[]? RawTripUpdates { get; set; }
    public byte[]? RawVehiclePositions { get; set; }
    public string? Code { get; set; }
}
