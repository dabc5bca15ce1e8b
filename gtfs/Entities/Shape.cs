namespace Prireto.Integration.GTFS.Entities;

/// <summary>
/// GTFS shapes.txt row: one point of a shape.
/// </summary>
public class Shape : GTFSEntity
{
    public string? Id { get; set; }
    public double Latitude { get; set; }
    public double Longitude { get; set; }
    public int Sequence { get; set; }
    public double? DistanceTravelled { get; set; }
}
