/*
 * Fills a ConnectionRoute from one database row by reading its columns by name, storing the route
 * type as the integer value of its RouteType enum, and turning the text time columns into TimeOnly
 * values.
 */
using System.Data;
using Prireto.Common.Core.Extensions;
using Prireto.Common.Core.Utils;
using Prireto.Integration.GTFS.Domain.API;
using Prireto.Integration.GTFS.Entities.Enumerations;

namespace Prireto.Integration.GTFS.DataAccess.PostgreSQL.Extensions;

public static class ConnectionRouteExtensions
{
    public static void UpdateFrom(this ConnectionRoute thisItem, IDataRecord dataRecord)
    {
        // Read first so an empty or missing live time can be tested before parsing; an empty
        // string leaves ExpectedArrivalTime null instead of letting TimeSpan.Parse throw.
        string expectedArrivalTime = dataRecord.GetTimeSpanAsString("expected_arrival_time");

        thisItem.RouteId = dataRecord.GetString("route_id");
        thisItem.RouteLongName = dataRecord.GetString("route_long_name");
        thisItem.RouteShortName = dataRecord.GetString("route_short_name");
        thisItem.RouteType = (int)TypeConverter.StringToEnum<RouteType>(dataRecord.GetString("route_type"));
        thisItem.TripId = dataRecord.GetString("trip_id");
        thisItem.StopId = dataRecord.GetString("stop_id");
        thisItem.StopSequence = dataRecord.GetInteger("stop_sequence");
        // The aimed time has no empty check, so this column must hold text that TimeSpan.Parse
        // accepts. Adding the span to TimeOnly.MinValue gives a time of day, e.g. "08:15:00"
        // becomes 08:15, and TimeOnly.Add wraps a span of a day or more past midnight.
        thisItem.AimedArrivalTime = TimeOnly.MinValue.Add(TimeSpan.Parse(dataRecord.GetTimeSpanAsString("aimed_arrival_time")));
        thisItem.ExpectedArrivalTime = string.IsNullOrEmpty(expectedArrivalTime) ? null : TimeOnly.MinValue.Add(TimeSpan.Parse(expectedArrivalTime));
        thisItem.ArrivalDelay = dataRecord.GetNullableInteger("arrival_delay");
        thisItem.MinTransferTime = dataRecord.GetInteger("min_transfer_time");
    }
}
