/*
 * Holds one stop time row tying a trip and a stop at a sequence; unset enum and time fields stay
 * null.
 */
using Prireto.Integration.GTFS.Entities.Enumerations;

namespace Prireto.Integration.GTFS.Entities;

/// <summary>
/// GTFS stop_times.txt row; times may pass 24:00.
/// </summary>
public class StopTime : GTFSEntity
{
    public string? TripId { get; set; }
    public string? StopId { get; set; }
    public int StopSequence { get; set; }
    /// <summary>
    /// TotalSeconds keeps order past midnight: 25:10 is 90600, after 23:50 at 85800, though
    /// ToTimeOnly gives 01:10.
    /// </summary>
    public TimeOfDay? ArrivalTime { get; set; }
    public TimeOfDay? DepartureTime { get; set; }
    public string? StopHeadsign { get; set; }
    public PickupType? PickupType { get; set; }
    public DropOffType? DropOffType { get; set; }
    public double? ShapeDistTravelled { get; set; }
    public TimePointType? TimepointType { get; set; }
}
