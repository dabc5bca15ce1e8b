namespace Prireto.Integration.GTFS.DataAccess.Domain;

/// <summary>
/// Row of gtfs.stop_name_map; its other columns come from the CSV header.
/// </summary>
public class StopNameMapDto
{
    public long Id { get; set; }
}
