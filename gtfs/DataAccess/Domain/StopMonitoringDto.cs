/*
 * Holds the flat result of one call of a trip at a stop. The row carries data on the stop, route,
 * trip, vehicle position, delays and the trip's origin and destination. IsRealtime defaults to
 * true, so rows read from the database function count as realtime unless code sets it to false.
 */
namespace Prireto.Integration.GTFS.DataAccess.Domain;

/// <summary>
/// One row of gtfs.load_stop_monitoring: a vehicle's call at a stop. Rows read from the function
/// are realtime; rows the code adds from the schedule set IsRealtime to false.
/// </summary>
public class StopMonitoringDto
{
    public string? StopId { get; set; }
    public int StopSequence { get; set; }
    public string? StopName { get; set; }
    public string? StopPlatformName { get; set; }
    public string? StopPlatformCode { get; set; }
    public string? TtsStopName { get; set; }
    public double StopLatitude { get; set; }
    public double StopLongitude { get; set; }
    public string? StopScheduleRelationship { get; set; }
    public string? RouteId { get; set; }
    public string? RouteShortName { get; set; }
    public string? RouteLongName { get; set; }
    public string? RouteDescription { get; set; }
    public string? RouteShortcut { get; set; }
    public string? RouteType { get; set; }
    public string? RouteColor { get; set; }
    public string? RouteTextColor { get; set; }
    public string? TripId { get; set; }
    public string? TripScheduleRelationship { get; set; }
    public string? TripHeadsign { get; set; }
    public int TripDirectionId { get; set; }
    /// <summary>
    /// Aimed times are not nullable and Expected times are, so a row can carry a scheduled time
    /// with no prediction.
    /// </summary>
    public DateTimeOffset AimedArrivalDate { get; set; }
    public DateTimeOffset AimedDepartureDate { get; set; }
    public DateTimeOffset? ExpectedArrivalDate { get; set; }
    public DateTimeOffset? ExpectedDepartureDate { get; set; }
    public string? OriginStopId { get; set; }
    public string? OriginStopName { get; set; }
    public DateTimeOffset OriginDepartureDate { get; set; }
    public string? DestinationStopId { get; set; }
    public string? DestinationStopName { get; set; }
    public DateTimeOffset DestinationArrivalDate { get; set; }
    /// <summary>
    /// These values are plain doubles, not nullable, so a row with no position holds 0 here.
    /// </summary>
    public double PositionLongitude { get; set; }
    public double PositionLatitude { get; set; }
    public double PositionBearing { get; set; }
    public double PositionSpeed { get; set; }
    public string? AgencyId { get; set; }
    /// <summary>
    /// Kept apart from TripDirectionId; both are direction values on the same row.
    /// </summary>
    public int DirectionId { get; set; }
    public long BlockId { get; set; }
    public string? ShapeId { get; set; }
    public string? VehicleLabel { get; set; }
    public string? JourneyId { get; set; }
    public string? CongestionLevel { get; set; }
    public string? OccupancyStatus { get; set; }
    public int CurrentStopSequence { get; set; }
    public string? CurrentStatus { get; set; }
    public int ArrivalDelay { get; set; }
    /// <summary>
    /// Nullable, unlike ArrivalDelay, so it can be missing while the delay is still present as 0.
    /// </summary>
    public int? ArrivalMin { get; set; }
    public int DepartureDelay { get; set; }
    public double? ShapeDistTravelled { get; set; }
    public double? RemainingDistance { get; set; }
    public DateTimeOffset RecordedAt { get; set; }
    public string? BikesAllowed { get; set; }
    public string? WheelchairBoarding { get; set; }
    public string? Version { get; set; }
    /// <summary>
    /// The Is* flags are plain booleans; only IsRealtime has a default other than false.
    /// </summary>
    public bool IsDetour { get; set; }
    public bool IsRealtime { get; set; } = true;
    public bool IsPassed { get; set; }
    public bool IsReplacement { get; set; }
    /// <summary>
    /// TripKey and StopKey are long keys carried next to the text TripId and StopId.
    /// </summary>
    public long TripKey { get; set; }
    public long StopKey { get; set; }
}
