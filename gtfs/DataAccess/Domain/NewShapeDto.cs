namespace Prireto.Integration.GTFS.DataAccess.Domain;

/// <summary>
/// One point of a detour shape of a trip in gtfs.new_shape.
/// </summary>
public class NewShapeDto
{
    public string TripId { get; set; } = "";
    public int Sequence { get; set; }
    public double Latitude { get; set; }
    public double Longitude { get; set; }
    public long RealtimeFeedId { get; set; }
}
