namespace Prireto.Integration.GTFS.DataAccess.Domain;

/// <summary>
/// One point of a shape in gtfs.shape; ShapePk is the generated key of the point.
/// </summary>
public class ShapeDto
{
    /// <summary>Run before the COPY: keeps the old keys and empties the table.</summary>
    public const string BeforeInsertSql =
        "DROP TABLE IF EXISTS pg_temp.shape_keys; CREATE TEMP TABLE shape_keys AS SELECT id, sequence, shape_pk FROM gtfs.shape; DELETE FROM gtfs.shape;";

    /// <summary>Run after the COPY: points seen before get their old key back.</summary>
    public const string AfterInsertSql =
        "UPDATE gtfs.shape t SET shape_pk = k.shape_pk FROM shape_keys k WHERE t.id = k.id AND t.sequence = k.sequence; DROP TABLE shape_keys;";

    public long ShapePk { get; set; }
    public string Id { get; set; } = "";
    public int Sequence { get; set; }
    public double Latitude { get; set; }
    public double Longitude { get; set; }
    public double? DistanceTravelled { get; set; }
}
