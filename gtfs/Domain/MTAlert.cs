/*
 * Mutable alert whose enum fields default to the Unknown members rather than the zero value, which
 * Cause, Effect and SeverityLevel do not define.
 */
namespace Prireto.Integration.GTFS.Domain;

/// <summary>
/// Parsed GTFS-realtime alert.
/// </summary>
public class MTAlert
{
    public string? Id { get; set; }
    public MTTimeRange ActivePeriods { get; set; } = new();
    public Cause Cause { get; set; } = Cause.UnknownCause;
    public Effect Effect { get; set; } = Effect.UnknownEffect;
    public SeverityLevel SeverityLevel { get; set; } = SeverityLevel.UnknownSeverity;
    public string? Url { get; set; }
    public string? HeaderText { get; set; }
    public string? DescriptionText { get; set; }
    public bool Active { get; set; }
    public string? Version { get; set; }
    /// <summary>
    /// Empty array by default, so it is never null unless set to null.
    /// </summary>
    public MTEntitySelector[] InformedEntities { get; set; } = [];
}
