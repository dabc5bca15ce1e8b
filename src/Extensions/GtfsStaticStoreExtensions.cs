/*
 * Works out how far along a trip's shape a stop lies ahead of a vehicle, preferring the stop's own
 * shape distance and otherwise projecting the stop's coordinates onto the shape points.
 */
using Prireto.Common.Core.Utils;
using Prireto.Integration.GTFS.DataAccess.Interfaces;

namespace Prireto.Integration.GTFS.DataAccess.PostgreSQL.Extensions;

public static class GtfsStaticStoreExtensions
{
    public static double? GetDistanceToStop(this IGtfsStaticStore store, string stopId, double? shapeDistTravelled, Common.Core.ShapePoint[] shapes, double vehicleDistance)
    {
        var stopDistance = shapeDistTravelled;

        // With no shape distance given, an unknown stop id yields null.
        if (stopDistance == null)
        {
            if (!store.StopsById.TryGetValue(stopId, out var stop))
                return null;

            var shapePoint = new Common.Core.ShapePoint(stop.Latitude, stop.Longitude, null);
            stopDistance = DistanceHelper.GetShapePointDistance(shapePoint, shapes);
        }

        // E.g. stop at 1500 and vehicle at 1200 gives 300; a vehicle past the stop gives a
        // negative value.
        return stopDistance.Value - vehicleDistance;
    }
}
