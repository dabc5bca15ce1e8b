/*
 * Fills a route destination from a query row, setting the trip and stop ids.
 */
namespace Prireto.Integration.GTFS.DataAccess.PostgreSQL.Extensions;

using Prireto.Common.Core.Extensions;
using Prireto.Integration.GTFS.Domain.API;
using System.Collections.Generic;
using System.Data;

public static class RouteDestinationExtensions
{
    public static void UpdateFrom(this RouteDestination thisItem, IDataRecord dataRecord, IDictionary<string, string> rules, bool modifyStopName = false)
    {
        var stopName = dataRecord.GetString("stop_name").Normalize(rules);

        thisItem.TripId = dataRecord.GetString("trip_id");
        thisItem.StopId = dataRecord.GetString("stop_id");
        // The display name is the stop id, a dash, and the stop name normalized with the rules.
        // When modifyStopName is set, the name is title-cased after the rules have run.
        thisItem.StopName = thisItem.StopId + " - " + (modifyStopName ? stopName.ToTitleCase() : stopName);
    }
}
