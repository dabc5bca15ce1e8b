/*
 * Carries one realtime fetch from the caller to the writer. It holds the parsed feeds, their
 * header values and the raw payloads. Any feed may be left null; the example sets only the vehicle
 * position and trip update feeds.
 */
using Prireto.Integration.GTFS.Domain;

namespace Prireto.Integration.GTFS.DataAccess.Domain;

/// <summary>
/// One realtime fetch: the parsed feeds, their header values and the raw payloads.
/// </summary>
public class GtfsRealTimeDataContainer
{
    /// <summary>
    /// Holds the parsed vehicle positions; the example fills this feed with a single vehicle.
    /// </summary>
    public VehiclePositionFeed? VehiclePositionFeed { get; set; }
    public TripUpdateFeed? TripUpdateFeed { get; set; }
    public AlertFeed? ServiceAlertFeed { get; set; }
    public string? GtfsRealtimeVersionVehiclePositions { get; set; }
    public string? GtfsRealtimeVersionTripUpdates { get; set; }
    public long? TimestampVehiclePositions { get; set; }
    public long? TimestampTripUpdates { get; set; }
    public string? IncrementalityVehiclePositions { get; set; }
    public string? IncrementalityTripUpdates { get; set; }
    /// <summary>
    /// Raw payloads; RealTimeFeedDto has matching properties.
    /// </summary>
    public byte[]? RawTripUpdates { get; set; }
    public byte[]? RawVehiclePositions { get; set; }
}
