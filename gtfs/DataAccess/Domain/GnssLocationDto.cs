namespace Prireto.Integration.GTFS.DataAccess.Domain;

/// <summary>
/// A GNSS fix: position and speed.
/// </summary>
public class GnssLocationDto
{
    public double Latitude { get; set; }
    public double Longitude { get; set; }
    public double Speed { get; set; }
}
