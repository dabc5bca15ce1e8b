/*
 * Builds an API route from a stored route, deriving a display description and converting the
 * stored type text through the route type converter.
 */
namespace Prireto.Integration.GTFS.DataAccess.PostgreSQL.Extensions;

using Prireto.Common.Core.Extensions;
using Prireto.Integration.GTFS.DataAccess.Domain;
using Prireto.Integration.GTFS.Domain.API;

internal static class RouteDtoExtensions
{
    internal static Route ToRoute(this RouteDto source)
    {
        // The description falls back to the long name and is prefixed with the id. Id "5" with
        // long name "Airport" gives "5 - Airport". With neither text present, the description is
        // just "5".
        var description = !string.IsNullOrEmpty(source.Description) ? source.Description : source.LongName;
        var routeDesc = (string.IsNullOrEmpty(description) ? source.Id : source.Id + " - " + description);

        return new Route
        {
            AgencyId = source.AgencyId,
            RouteColor = source.Color,
            RouteDesc = routeDesc,
            RouteId = source.Id,
            RouteLongName = source.LongName,
            RouteShortName = source.ShortName,
            RouteTextColor = source.TextColor,
            RouteType = Converters.RouteTypeConverter.From(source.Type),
            RouteUrl = source.Url ?? string.Empty,
            Shortcut = source.Shortcut
        };
    }
}
