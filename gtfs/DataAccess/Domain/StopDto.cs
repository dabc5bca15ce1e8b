using System.ComponentModel.DataAnnotations.Schema;

namespace Prireto.Integration.GTFS.DataAccess.Domain;

/// <summary>
/// Row of gtfs.stop; the Normalized* values and ParentStop are filled in memory by the static store.
/// </summary>
public class StopDto
{
    /// <summary>Run before the COPY: keeps the old keys and empties the table.</summary>
    public const string BeforeInsertSql =
        "DROP TABLE IF EXISTS pg_temp.stop_keys; CREATE TEMP TABLE stop_keys AS SELECT id, stop_pk FROM gtfs.stop; DELETE FROM gtfs.stop;";

    /// <summary>Run after the COPY: ids seen before get their old key back.</summary>
    public const string AfterInsertSql =
        "UPDATE gtfs.stop t SET stop_pk = k.stop_pk FROM stop_keys k WHERE t.id = k.id; DROP TABLE stop_keys;";

    public long StopPk { get; set; }
    public string Id { get; set; } = "";
    public string? Code { get; set; }
    public string? Name { get; set; }

    [NotMapped]
    public string? NormalizedName { get; set; }

    public string? TtsName { get; set; }

    [NotMapped]
    public string? NormalizedTtsName { get; set; }

    public string? Description { get; set; }
    public double Latitude { get; set; }
    public double Longitude { get; set; }
    public string? Zone { get; set; }
    public string? Url { get; set; }
    public string? LocationType { get; set; }
    public string? ParentStation { get; set; }

    [NotMapped]
    public string? NormalizedParentStation { get; set; }

    /// <summary>The stop named by ParentStation, when the store knows it.</summary>
    [NotMapped]
    public StopDto? ParentStop { get; set; }

    public string? Timezone { get; set; }
    public string? WheelchairBoarding { get; set; }
    public string? LevelId { get; set; }
    public string? PlatformCode { get; set; }
    public DateTime CreateDate { get; set; } = DateTime.Now;
    public DateTime? LastUpdate { get; set; }
}
