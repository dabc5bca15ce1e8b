using System.ComponentModel.DataAnnotations.Schema;

namespace Prireto.Integration.GTFS.DataAccess.Domain;

/// <summary>
/// Row of gtfs.trip; Direction, AccessibilityType and BikesAllowed hold enum names.
/// </summary>
public class TripDto
{
    /// <summary>Run before the COPY: keeps the old keys and empties the table.</summary>
    public const string BeforeInsertSql =
        "DROP TABLE IF EXISTS pg_temp.trip_keys; CREATE TEMP TABLE trip_keys AS SELECT id, trip_pk FROM gtfs.trip; DELETE FROM gtfs.trip;";

    /// <summary>Run after the COPY: ids seen before get their old key back.</summary>
    public const string AfterInsertSql =
        "UPDATE gtfs.trip t SET trip_pk = k.trip_pk FROM trip_keys k WHERE t.id = k.id; DROP TABLE trip_keys;";

    public long TripPk { get; set; }
    public string Id { get; set; } = "";
    public string? RouteId { get; set; }
    public long RoutePk { get; set; }
    public string? ServiceId { get; set; }
    public long? ServicePk { get; set; }
    public string? Headsign { get; set; }

    /// <summary>Headsign after the name rules; in memory only.</summary>
    [NotMapped]
    public string? NormalizedHeadsign { get; set; }

    public string? ShortName { get; set; }
    public string? Direction { get; set; }
    public long? BlockId { get; set; }
    public string? ShapeId { get; set; }
    public long? ShapePk { get; set; }
    public string? AccessibilityType { get; set; }
    public string? BikesAllowed { get; set; }
    public DateTime CreateDate { get; set; } = DateTime.Now;
    public DateTime? LastUpdate { get; set; }
}
