/*
 * Converts a parsed route into its stored object under the given agency key. Optional text fields
 * go through OrEmpty and the route type is stored by its name. The url is copied as it is.
 */
namespace Prireto.Integration.GTFS.DataAccess.PostgreSQL.Extensions;

using Prireto.Common.Core.Extensions;
using Prireto.Integration.GTFS.DataAccess.Domain;
using Prireto.Integration.GTFS.Entities;

internal static class RouteExtensions
{
    internal static RouteDto ToRouteDto(this Route source, long agencyPk)
    {
        return new RouteDto
        {
            Id = source.Id,
            ShortName = source.ShortName.OrEmpty(),
            LongName = source.LongName.OrEmpty(),
            Description = source.Description.OrEmpty(),
            AgencyId = source.AgencyId,
            AgencyPk = agencyPk,
            Type = source.Type.ToString(),
            Url = source.Url,
            Color = source.Color.OrEmpty(),
            TextColor = source.TextColor.OrEmpty()
        };
    }
}
