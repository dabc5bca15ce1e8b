using Prireto.Common.Core.Utils;
using Prireto.Integration.GTFS.Domain.API;

namespace Prireto.Integration.GTFS.DataAccess.PostgreSQL.Helpers;

internal static class VehicleDistanceHelper {
    
    /// <summary>
    /// Positions the vehicle at the distance along the shape of its projection onto the nearest shape segment.
    /// </summary>
    internal static double GetVehicleShapeDistance((double, double) vehicle, IList<ShapeJourneyStopShape> shape)
    {
        double nearestDistance = double.MaxValue;
        // With fewer than two shape points no segment exists and the result stays 0.
        double result = 0;
        for (int i = 0; i < shape.Count-1; i++)
        {
            var shapeStart = shape[i];
            var shapeEnd = shape[i + 1];
            var projection = ProjectPointToSegment(vehicle, shapeStart, shapeEnd);
            // Strict less-than keeps the first segment on ties, so a vehicle exactly at a shared
            // shape point reports the earlier segment's distance.
            if (projection.Distance < nearestDistance)
            {
                nearestDistance = projection.Distance;
                result = projection.alongShapeMeters;
            }
        }
        return result;
    }

    /// <summary>
    /// Returns the projected distance of p onto segment ab (in meters),
    /// using ShapeJourneyStopShape.Distance as shape distances.
    /// </summary>
    private static (double Distance, double alongShapeMeters) ProjectPointToSegment(
        (double, double) p,          // (latidute, longitude)
        ShapeJourneyStopShape a, // shape point 1
        ShapeJourneyStopShape b) // shape point 2
    {
        double ax = a.Longitude, ay = a.Latitude; 
        double bx = b.Longitude, by = b.Latitude;
        double px = p.Item2, py = p.Item1; 

        double abx = bx - ax, aby = by - ay;
        double apx = px - ax, apy = py - ay;

        double denom = abx * abx + aby * aby;
        // t is the fraction along ab where p's perpendicular foot falls, computed in raw degrees;
        // a zero-length segment (a and b equal) has denom 0 and projects onto a.
        double t = denom == 0 ? 0 : (apx * abx + apy * aby) / denom; // projection of point p onto segment scaled 0..1
        // Clamping keeps the foot on the segment, so a point beyond either end snaps to that
        // endpoint rather than extrapolating.
        t = Math.Max(0, Math.Min(1, t));

        double projLon = ax + t * abx, projLat = ay + t * aby; // latitude, longitutde in of projected point on the segment

        // Distance from p to segment.
        var distance = DistanceHelper.HaversineDistance(p, (projLat, projLon));

        // Distance of shape traveled from a to segment
        var alongShapeMeters = a.Distance + t * (b.Distance - a.Distance);
        // A null shape distance on either point makes the interpolation null, which becomes 0.
        return (distance, alongShapeMeters.GetValueOrDefault());
    }
}
