namespace Prireto.Integration.GTFS.Domain.API;

/// <summary>
/// Stop of a trip's journey with its passed, skipped and replacement flags.
/// </summary>
public class ShapeJourneyStopStop
{
    public string? StopId { get; set; }
    public string? StopName { get; set; }
    public int Sequence { get; set; }
    public double Latitude { get; set; }
    public double Longitude { get; set; }
    public bool HasPassed { get; set; }
    public bool IsSkipped { get; set; }
    public bool IsReplacement { get; set; }
}
