/*
 * Fills a VehicleMonitoringConnectionRoute in place from one data record row, overwriting its four
 * route fields.
 */
using System.Data;
using Prireto.Common.Core.Extensions;
using Prireto.Integration.GTFS.Domain.API;

namespace Prireto.Integration.GTFS.DataAccess.PostgreSQL.Extensions;

public static class VehicleMonitoringConnectionRouteExtensions
{
    /// <summary>
    /// Columns are read by name, so the query behind the record must return these column names.
    /// </summary>
    public static void UpdateFrom(this VehicleMonitoringConnectionRoute thisItem, IDataRecord dataRecord)
    {
        thisItem.RouteRef = dataRecord.GetString("route_id");
        thisItem.RouteName = dataRecord.GetString("route_long_name");
        thisItem.RouteShortName = dataRecord.GetString("route_short_name");
        thisItem.RouteType = dataRecord.GetString("route_type");
    }
}
