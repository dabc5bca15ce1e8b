namespace Prireto.Integration.GTFS.Domain.API;

/// <summary>
/// Shape point of a trip; Distance is the distance travelled along the shape.
/// </summary>
public class ShapeJourneyStopShape
{
    public string? TripId { get; set; }
    public long TripPk { get; set; }
    public int Sequence { get; set; }
    public double? Distance { get; set; }
    public double Latitude { get; set; }
    public double Longitude { get; set; }
}
