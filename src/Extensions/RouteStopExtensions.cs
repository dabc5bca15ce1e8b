/*
 * Fills a route stop from a query row: stop id, direction, and a display name made of the stop id,
 * a dash and the rule-normalized stop name. That name is title-cased when modifyStopName is set.
 */
namespace Prireto.Integration.GTFS.DataAccess.PostgreSQL.Extensions;

using Prireto.Common.Core.Extensions;
using Prireto.Integration.GTFS.Domain.API;
using System.Collections.Generic;
using System.Data;

public static class RouteStopExtensions
{
    public static void UpdateFrom(this RouteStop thisItem, IDataRecord dataRecord, IDictionary<string, string> rules, bool modifyStopName = false)
    {
        var stopName = dataRecord.GetString("stop_name").Normalize(rules);

        thisItem.StopId = dataRecord.GetString("stop_id");
        thisItem.StopName = thisItem.StopId + " - " + (modifyStopName ? stopName.ToTitleCase() : stopName);
        thisItem.Direction = dataRecord.GetString("direction");
    }
}
