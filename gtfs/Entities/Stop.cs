/*
 * Holds one stop row, with coordinates as doubles that default to 0 and LocationType as a nullable
 * enum, so an unset location type stays null instead of turning into Stop.
 */
using Prireto.Integration.GTFS.Entities.Enumerations;

namespace Prireto.Integration.GTFS.Entities;

/// <summary>
/// GTFS stops.txt row; WheelchairBoarding as text.
/// </summary>
public class Stop : GTFSEntity
{
    public string? Id { get; set; }
    public string? Code { get; set; }
    public string? Name { get; set; }
    public string? TtsName { get; set; }
    public string? Description { get; set; }
    public double Latitude { get; set; }
    public double Longitude { get; set; }
    public string? Zone { get; set; }
    public string? Url { get; set; }
    public LocationType? LocationType { get; set; }
    public string? ParentStation { get; set; }
    public string? Timezone { get; set; }
    /// <summary>
    /// Text here, while the API Stop exposes a nullable int.
    /// </summary>
    public string? WheelchairBoarding { get; set; }
    public string? LevelId { get; set; }
    public string? PlatformCode { get; set; }
}
