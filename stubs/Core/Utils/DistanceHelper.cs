// Stand-in for the maker's shared framework (Prireto.Common.Core.Utils): distances on the earth and along shapes.
namespace Prireto.Common.Core.Utils;

public static class DistanceHelper
{
    private const double EarthRadiusMeters = 6371000;

    /// <summary>
    /// Great-circle distance in metres between two (latitude, longitude) points in degrees.
    /// </summary>
    public static double HaversineDistance((double, double) from, (double, double) to)
    {
        var lat1 = ToRadians(from.Item1);
        var lat2 = ToRadians(to.Item1);
        var dLat = lat2 - lat1;
        var dLon = ToRadians(to.Item2 - from.Item2);

        var h = Math.Pow(Math.Sin(dLat / 2), 2) + Math.Cos(lat1) * Math.Cos(lat2) * Math.Pow(Math.Sin(dLon / 2), 2);
        return 2 * EarthRadiusMeters * Math.Asin(Math.Min(1, Math.Sqrt(h)));
    }

    /// <summary>
    /// Projects the point onto the nearest segment of the shape and returns how far along the shape
    /// that projection lies: in the points' own Distance units when every point carries one,
    /// otherwise in metres from the shape's first point. Null for an empty shape.
    /// </summary>
    public static double? GetShapePointDistance(ShapePoint point, IList<ShapePoint> shape)
    {
        if (shape is null || shape.Count == 0)
            return null;

        var ownDistances = shape.All(x => x.Distance.HasValue);
        if (shape.Count == 1)
            return ownDistances ? shape[0].Distance : 0;

        double? result = null;
        var nearest = double.MaxValue;
        var travelled = 0d;
        for (var i = 0; i < shape.Count - 1; i++)
        {
            var a = shape[i];
            var b = shape[i + 1];
            var length = HaversineDistance((a.Latitude, a.Longitude), (b.Latitude, b.Longitude));

            // Local flat projection: longitude scaled by the cosine of the latitude.
            var scale = Math.Cos(ToRadians(a.Latitude));
            double abx = (b.Longitude - a.Longitude) * scale, aby = b.Latitude - a.Latitude;
            double apx = (point.Longitude - a.Longitude) * scale, apy = point.Latitude - a.Latitude;
            var denominator = abx * abx + aby * aby;
            var t = denominator == 0 ? 0 : Math.Clamp((apx * abx + apy * aby) / denominator, 0, 1);

            var projection = (a.Latitude + t * (b.Latitude - a.Latitude), a.Longitude + t * (b.Longitude - a.Longitude));
            var offShape = HaversineDistance((point.Latitude, point.Longitude), projection);
            if (offShape < nearest)
            {
                nearest = offShape;
                result = ownDistances
                    ? a.Distance + t * (b.Distance - a.Distance)
                    : travelled + t * length;
            }

            travelled += length;
        }

        return result;
    }

    private static double ToRadians(double degrees) => degrees * Math.PI / 180;
}
