namespace Prireto.Integration.GTFS.DataAccess.Domain;

/// <summary>
/// The single row of gtfs.feed_info (Id 1).
/// </summary>
public class FeedInfoDto
{
    public int Id { get; set; }
    public string? PublisherName { get; set; }
    public string? PublisherUrl { get; set; }
    public string? Lang { get; set; }
    public DateOnly? StartDate { get; set; }
    public DateOnly? EndDate { get; set; }
    public string? Version { get; set; }
    public string? Tag { get; set; }

    /// <summary>
    /// Inserts the feed info as row 1, or overwrites row 1 when it exists; values go as parameters.
    /// </summary>
    public static FormattableString UpsertSql(FeedInfoDto dto) => $"""
        INSERT INTO gtfs.feed_info (id, publisher_name, publisher_url, lang, start_date, end_date, version, tag)
        VALUES (1, {dto.PublisherName}, {dto.PublisherUrl}, {dto.Lang}, {dto.StartDate}, {dto.EndDate}, {dto.Version}, {dto.Tag})
        ON CONFLICT (id) DO UPDATE SET publisher_name = EXCLUDED.publisher_name, publisher_url = EXCLUDED.publisher_url,
            lang = EXCLUDED.lang, start_date = EXCLUDED.start_date, end_date = EXCLUDED.end_date,
            version = EXCLUDED.version, tag = EXCLUDED.tag
        """;
}
