/*
 * Converts a parsed trip into its stored object with the route, service and shape keys the caller
 * resolved. Optional enumerations are stored by name or as null. The service id goes through
 * OrEmpty, and the block id is converted with ToLong.
 */
namespace Prireto.Integration.GTFS.DataAccess.PostgreSQL.Extensions;

using Prireto.Common.Core.Extensions;
using Prireto.Integration.GTFS.DataAccess.Domain;
using Prireto.Integration.GTFS.Entities;
using Prireto.Integration.GTFS.Entities.Enumerations;

internal static class TripExtensions
{
    internal static TripDto ToTripDto(this Trip source, long routePk, long? servicePk, long? shapePk)
    {
        return new TripDto
        {
            Id = source.Id,
            RouteId = source.RouteId,
            ServiceId = source.ServiceId.OrEmpty(),
            Headsign = source.Headsign,
            ShortName = source.ShortName,
            Direction = source.Direction?.ToString(),
            BlockId = source.BlockId.ToLong(),
            ShapeId = source.ShapeId,
            RoutePk = routePk,
            ShapePk = shapePk,
            ServicePk = servicePk,
            AccessibilityType = source.AccessibilityType?.ToString(),
            BikesAllowed = source.BikesAllowed?.ToString()
        };
    }
}
