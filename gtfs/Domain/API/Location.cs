namespace Prireto.Integration.GTFS.Domain.API;

/// <summary>
/// Geographic position in degrees.
/// </summary>
public class Location
{
    public double Longitude { get; set; }
    public double Latitude { get; set; }
}
