/*
 * Holds one agency row as nullable strings: no value, such as Timezone or URL, is parsed or
 * checked here, and Tag comes from GTFSEntity.
 */
namespace Prireto.Integration.GTFS.Entities;

/// <summary>
/// GTFS agency.txt row.
/// </summary>
public class Agency : GTFSEntity
{
    public string? Id { get; set; }
    public string? Name { get; set; }
    public string? URL { get; set; }
    public string? Timezone { get; set; }
    public string? LanguageCode { get; set; }
    public string? Phone { get; set; }
    public string? FareURL { get; set; }
    public string? Email { get; set; }
}
