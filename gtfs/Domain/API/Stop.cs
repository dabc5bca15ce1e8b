/*
 * Carries one stop's fields as flat, settable properties with no logic; every text field may be
 * null, while the coordinates are plain doubles that default to 0 when unset.
 */
namespace Prireto.Integration.GTFS.Domain.API;

/// <summary>
/// Stop as returned by the read services; LocationType holds the location type name.
/// </summary>
public class Stop
{
    public string? StopId { get; set; }
    public string? StopCode { get; set; }
    public string? StopName { get; set; }
    public string? TtsStopName { get; set; }
    public string? OriginalStopName { get; set; }
    public string? StopDesc { get; set; }
    public double StopLat { get; set; }
    public double StopLon { get; set; }
    public string? ZoneId { get; set; }
    public string? StopUrl { get; set; }
    public string? LocationType { get; set; }
    public string? ParentStation { get; set; }
    public string? StopTimezone { get; set; }
    /// <summary>
    /// Nullable number here, while the entity Stop keeps WheelchairBoarding as text.
    /// </summary>
    public int? WheelchairBoarding { get; set; }
    public string? LevelId { get; set; }
    public string? PlatformCode { get; set; }
}
