/*
 * Converts a parsed shape point into its stored object, scaling the distance travelled by
 * unitFactor, so 1.5 with a factor of 1000 is stored as 1500.
 */
namespace Prireto.Integration.GTFS.DataAccess.PostgreSQL.Extensions;

using Prireto.Integration.GTFS.DataAccess.Domain;
using Prireto.Integration.GTFS.Entities;

internal static class ShapeExtensions
{
    internal static ShapeDto ToShapeDto(this Shape source, double unitFactor)
    {
        return new ShapeDto
        {
            Id = source.Id,
            Latitude = source.Latitude,
            Longitude = source.Longitude,
            Sequence = source.Sequence,
            DistanceTravelled = source.DistanceTravelled * unitFactor
        };
    }
}
