namespace Prireto.Integration.GTFS.DataAccess.Domain;

/// <summary>
/// Row of gtfs.agency; Id is the GTFS agency_id, AgencyPk the generated key.
/// </summary>
public class AgencyDto
{
    /// <summary>Run before the COPY: keeps the old keys and empties the table.</summary>
    public const string BeforeInsertSql =
        "DROP TABLE IF EXISTS pg_temp.agency_keys; CREATE TEMP TABLE agency_keys AS SELECT id, agency_pk FROM gtfs.agency; DELETE FROM gtfs.agency;";

    /// <summary>Run after the COPY: ids seen before get their old key back.</summary>
    public const string AfterInsertSql =
        "UPDATE gtfs.agency t SET agency_pk = k.agency_pk FROM agency_keys k WHERE t.id = k.id; DROP TABLE agency_keys;";

    public long AgencyPk { get; set; }
    public string Id { get; set; } = "";
    public string? Name { get; set; }
    public string? URL { get; set; }
    public string? Timezone { get; set; }
    public string? LanguageCode { get; set; }
    public string? Phone { get; set; }
    public string? FareURL { get; set; }
    public string? Email { get; set; }
}
