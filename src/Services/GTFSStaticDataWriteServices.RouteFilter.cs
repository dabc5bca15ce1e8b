using Prireto.Integration.GTFS.DataAccess.PostgreSQL.AppCode;
using Prireto.Integration.GTFS.Domain;
using Prireto.Integration.GTFS.Entities;
using Prireto.Integration.GTFS.Entities.Collections;
using Prireto.Integration.GTFS.Enums;
using Microsoft.Extensions.Logging;
using Npgsql;

namespace Prireto.Integration.GTFS.DataAccess.PostgreSQL.Services;

public partial class GTFSStaticDataWriteServices : GTFSDataWriteServiceBase
{
    /// <summary>
    /// Builds a list of routes based on the configured route type. If the route type is null or empty, all routes are returned.
    /// </summary>
    /// <param name="sources">The collection of routes.</param>
    /// <returns>A list of routes that match the specified route type.</returns>
    private IList<Route> BuildRoutes(IUniqueEntityCollection<Route> sources)
    {
        // With no configured route type, every route is kept; an empty string counts as not
        // configured.
        if (string.IsNullOrEmpty(_operatorSettings.RouteType))
            return [.. sources];

        // Compares against the enum's name, ignoring case. A setting such as "bus" matches a Type
        // whose ToString gives "Bus", while a numeric setting matches nothing.
        return sources.Where(x => _operatorSettings.RouteType.Equals(x.Type.ToString(), StringComparison.InvariantCultureIgnoreCase)).ToList();
    }
}
