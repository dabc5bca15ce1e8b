/*
 * Holds one trip row; its enum fields are nullable, so unset values stay null instead of becoming
 * their zero members.
 */
using Prireto.Integration.GTFS.Entities.Enumerations;

namespace Prireto.Integration.GTFS.Entities;

/// <summary>
/// GTFS trips.txt row; BlockId as text.
/// </summary>
public class Trip : GTFSEntity
{
    public string? Id { get; set; }
    public string? RouteId { get; set; }
    public string? ServiceId { get; set; }
    public string? Headsign { get; set; }
    public string? ShortName { get; set; }
    /// <summary>
    /// Null and DirectionType.None (-1) are two distinct ways to mark no direction.
    /// </summary>
    public DirectionType? Direction { get; set; }
    public string? BlockId { get; set; }
    public string? ShapeId { get; set; }
    public WheelchairAccessibilityType? AccessibilityType { get; set; }
    public BikesAllowed? BikesAllowed { get; set; }
}
