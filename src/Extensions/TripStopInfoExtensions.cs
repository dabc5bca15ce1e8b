/*
 * Fills a trip stop entry from a query row: stop id, sequence, trip id, and arrival and departure
 * as times of day. The display name is the stop id, a dash and the rule-normalized stop name.
 */
namespace Prireto.Integration.GTFS.DataAccess.PostgreSQL.Extensions;

using Prireto.Common.Core.Extensions;
using Prireto.Integration.GTFS.Domain.API;
using System;
using System.Collections.Generic;
using System.Data;

public static class TripStopInfoExtensions
{
    public static void UpdateFrom(this TripStopInfo thisItem, IDataRecord dataRecord, IDictionary<string, string> rules, bool modifyStopName = false)
    {
        // The rules are applied before any title-casing, in the same order as the route stop and
        // route destination readers.
        var stopName = dataRecord.GetString("stop_name").Normalize(rules);

        thisItem.StopId = dataRecord.GetString("stop_id");
        thisItem.StopSequence = dataRecord.GetInteger("stop_sequence");
        thisItem.StopName = thisItem.StopId + " - " + (modifyStopName ? stopName.ToTitleCase() : stopName);

        thisItem.TripId = dataRecord.GetString("trip_id");

        // TimeOnly cannot hold 24:00 or later, so such timetable times wrap to their time of day.
        thisItem.ArrivalTime = TimeOnly.MinValue.Add(TimeSpan.Parse(dataRecord.GetTimeSpanAsString("arrival_time")));
        thisItem.DepartureTime = TimeOnly.MinValue.Add(TimeSpan.Parse(dataRecord.GetTimeSpanAsString("departure_time")));
    }
}
