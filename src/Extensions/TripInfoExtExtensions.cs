/*
 * Fills an existing TripInfoExt from the current row of a result that joins a trip with its route
 * and its first and last stops, matching each property to a column by name.
 */
namespace Prireto.Integration.GTFS.DataAccess.PostgreSQL.Extensions;

using Prireto.Common.Core.Extensions;
using Prireto.Integration.GTFS.Domain.API;
using System;
using System.Data;

public static class TripInfoExtExtensions
{
    /// <summary>
    /// Reads one row of gtfs.trip_info as selected by GTFSDataReadContext.LoadTripInfo.
    /// </summary>
    public static void UpdateFrom(this TripInfoExt thisItem, IDataRecord dataRecord)
    {
        thisItem.TripId = dataRecord.GetString("trip_id");
        thisItem.RouteId = dataRecord.GetString("route_id");
        thisItem.TripName = dataRecord.GetString("trip_name");
        thisItem.BikesAllowed = dataRecord.GetString("bikes_allowed");
        thisItem.TripHeadsign = dataRecord.GetString("trip_headsign");
        // Read through the nullable long accessor by ordinal; GetOrdinal throws
        // IndexOutOfRangeException when the row has no block_id column.
        thisItem.BlockId = dataRecord.GetNullableLong(dataRecord.GetOrdinal("block_id"));
        thisItem.AgencyId = dataRecord.GetString("agency_id");
        thisItem.RouteShortName = dataRecord.GetString("route_short_name");
        thisItem.RouteLongName = dataRecord.GetString("route_long_name");
        thisItem.RouteColor = dataRecord.GetString("route_color");
        thisItem.RouteTextColor = dataRecord.GetString("route_text_color");
        thisItem.RouteDescription = dataRecord.GetString("route_description");
        thisItem.FirstStopSequence = dataRecord.GetInteger("first_stop_sequence");
        thisItem.FirstStopId = dataRecord.GetString("first_stop_id");
        // TimeSpan.Parse throws on text it cannot read, and TimeOnly.Add wraps past midnight:
        // "08:15:00" gives 08:15, while a span of one day and two hours gives 02:00.
        thisItem.FirstDepartureTime = TimeOnly.MinValue.Add(TimeSpan.Parse(dataRecord.GetTimeSpanAsString("first_departure_time")));
        thisItem.FirstStopName = dataRecord.GetString("first_stop_stop_name");
        thisItem.LastStopSequence = dataRecord.GetInteger("last_stop_sequence");
        thisItem.LastStopId = dataRecord.GetString("last_stop_id");
        // Same text-to-TimeOnly conversion as the first departure.
        thisItem.LastArrivalTime = TimeOnly.MinValue.Add(TimeSpan.Parse(dataRecord.GetTimeSpanAsString("last_arrival_time")));
        thisItem.LastStopName = dataRecord.GetString("last_stop_stop_name");
    }
}
