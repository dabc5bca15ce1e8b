/*
 * Carries one scheduled call of a trip at a stop: its position in the trip and its timetable
 * times.
 */
namespace Prireto.Integration.GTFS.Domain.API;

/// <summary>
/// Scheduled stop of a trip.
/// </summary>
public class TripStopInfo
{
    public string? TripId { get; set; }
    public string? StopId { get; set; }
    public int StopSequence { get; set; }
    public string? StopName { get; set; }
    /// <summary>
    /// TimeOnly holds only a time of day, without a date.
    /// </summary>
    public TimeOnly ArrivalTime { get; set; }
    public TimeOnly DepartureTime { get; set; }
}
