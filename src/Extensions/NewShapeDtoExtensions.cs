/*
 * Copies the sequence and coordinates of a new shape point into a shape object, leaving its id and
 * distance travelled at their defaults.
 */
namespace Prireto.Integration.GTFS.DataAccess.PostgreSQL.Extensions;

using Prireto.Integration.GTFS.DataAccess.Domain;

public static class NewShapeDtoExtensions
{
    public static ShapeDto ToShape(this NewShapeDto dto)
    {
        return new ShapeDto
        {
            Sequence = dto.Sequence,
            Latitude = dto.Latitude,
            Longitude = dto.Longitude,
        };
    }
}
