using System.ComponentModel.DataAnnotations.Schema;

namespace Prireto.Integration.GTFS.DataAccess.Domain;

/// <summary>
/// Row of gtfs.route; Type holds the RouteType name, LinePlanningNumber the matched NDOV line.
/// </summary>
public class RouteDto
{
    /// <summary>Run before the COPY: keeps the old keys and empties the table.</summary>
    public const string BeforeInsertSql =
        "DROP TABLE IF EXISTS pg_temp.route_keys; CREATE TEMP TABLE route_keys AS SELECT id, route_pk FROM gtfs.route; DELETE FROM gtfs.route;";

    /// <summary>Run after the COPY: ids seen before get their old key back.</summary>
    public const string AfterInsertSql =
        "UPDATE gtfs.route t SET route_pk = k.route_pk FROM route_keys k WHERE t.id = k.id; DROP TABLE route_keys;";

    public long RoutePk { get; set; }
    public string Id { get; set; } = "";
    public string? AgencyId { get; set; }
    public long AgencyPk { get; set; }
    public string? ShortName { get; set; }
    public string? LongName { get; set; }

    /// <summary>LongName after the name rules; in memory only.</summary>
    [NotMapped]
    public string? NormalizedLongName { get; set; }

    public string? Description { get; set; }
    public string? Type { get; set; }
    public string? Url { get; set; }
    public string? Color { get; set; }
    public string? TextColor { get; set; }
    public string? Shortcut { get; set; }
    public string? LinePlanningNumber { get; set; }
    public DateTime CreateDate { get; set; } = DateTime.Now;
    public DateTime? LastUpdate { get; set; }
}
