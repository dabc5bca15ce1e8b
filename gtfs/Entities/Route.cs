/*
 * Holds one route row; every field but Type is a nullable string.
 */
using Prireto.Integration.GTFS.Entities.Enumerations;

namespace Prireto.Integration.GTFS.Entities;

/// <summary>
/// GTFS routes.txt row.
/// </summary>
public class Route : GTFSEntity
{
    public string? Id { get; set; }
    public string? AgencyId { get; set; }
    public string? ShortName { get; set; }
    public string? LongName { get; set; }
    public string? Description { get; set; }
    /// <summary>
    /// Defaults to Bus, so an unset type reads as a bus rather than Tram, the enum's zero value.
    /// </summary>
    public RouteType Type { get; set; } = RouteType.Bus;
    public string? Url { get; set; }
    public string? Color { get; set; }
    public string? TextColor { get; set; }
}
