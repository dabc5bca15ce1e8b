namespace Prireto.Integration.GTFS.DataAccess.Domain;

/// <summary>
/// Row of gtfs.alert; Id is the feed entity id, Start/End are unix seconds.
/// </summary>
public class AlertDto
{
    public long AlertPk { get; set; }
    public string Id { get; set; } = "";
    public long? Start { get; set; }
    public long? End { get; set; }
    public string? Cause { get; set; }
    public string? Effect { get; set; }
    public string? SeverityLevel { get; set; }
    public string? Url { get; set; }
    public string? HeaderText { get; set; }
    public string? DescriptionText { get; set; }
    public bool Active { get; set; }
    public string? Version { get; set; }
    public DateTime CreateDate { get; set; } = DateTime.Now;

    /// <summary>COPY column list in the order GtfsRealtimeWriter.WriteAlert writes.</summary>
    public static string GetColumnList() =>
        "id, realtime_feed_id, start, \"end\", cause, description_text, effect, header_text, severity_level, url, active, version, create_date";
}
