namespace Prireto.Integration.GTFS.DataAccess.Domain;

/// <summary>
/// A scheduled stop time of a trip with its stop's name and position.
/// </summary>
public record StopTimeCacheItem(
    int StopSequence,
    string StopId,
    string? StopName,
    string? TtsStopName,
    double StopLatitude,
    double StopLongitude,
    double? ShapeDistTravelled,
    TimeOnly? ArrivalTime,
    TimeOnly? DepartureTime);
