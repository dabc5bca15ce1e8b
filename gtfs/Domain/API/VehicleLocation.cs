/*
 * Plain mutable coordinate pair.
 */
namespace Prireto.Integration.GTFS.Domain.API;

/// <summary>
/// Vehicle position in degrees.
/// </summary>
public class VehicleLocation
{
    public VehicleLocation()
    {
    }

    /// <summary>
    /// Takes longitude first, then latitude; swapping the arguments silently transposes the point.
    /// </summary>
    public VehicleLocation(double longitude, double latitude)
    {
        Longitude = longitude;
        Latitude = latitude;
    }

    public double Longitude { get; set; }
    public double Latitude { get; set; }
}
