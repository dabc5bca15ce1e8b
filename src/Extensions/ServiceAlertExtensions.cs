/*
 * Reads service alerts from query rows and builds filters over them. UpdateFrom turns the start
 * and end dates into ISO date-time text and copies the scope ids and texts as stored.
 * CreatePredicate returns a test that callers apply to alerts already read this way.
 */
namespace Prireto.Integration.GTFS.DataAccess.PostgreSQL.Extensions;

using Prireto.Common.Core.Extensions;
using Prireto.Integration.GTFS.Domain.API;
using System;
using System.Data;

public static class ServiceAlertExtensions
{
    public static void UpdateFrom(this ServiceAlert thisItem, IDataRecord dataRecord)
    {
        var end = dataRecord.GetNullableDateTime("end_date");

        // An alert with no end date is open-ended, so End carries the text "Unknown" instead of a
        // date. start_date is read as a plain date.
        thisItem.End = end == null ? "Unknown" : end.Value.ToISODateTimeString();
        thisItem.Start = dataRecord.GetDateTime("start_date").ToISODateTimeString();

        thisItem.AgencyId = dataRecord.GetString("agency_id");
        thisItem.RouteId = dataRecord.GetString("route_id");
        thisItem.RouteType = dataRecord.GetString("route_type");
        thisItem.StopId = dataRecord.GetString("stop_id");
        thisItem.TripId = dataRecord.GetString("trip_id");
        thisItem.Effect = dataRecord.GetString("effect");
        thisItem.Cause = dataRecord.GetString("cause");
        thisItem.DescriptionText = dataRecord.GetString("description_text");
        thisItem.HeaderText = dataRecord.GetString("header_text");
    }

    public static Func<ServiceAlert, bool> CreatePredicate(
        string? routeId,
        string? tripId,
        string? stopId,
        string? agencyId,
        string? routeType,
        string? cause,
        string? effect)
    {
        // Which filters are active is decided once here, not on every call of the returned test. A
        // null, empty or whitespace-only argument leaves that field unfiltered.
        var hasRoute = !string.IsNullOrWhiteSpace(routeId);
        var hasTrip = !string.IsNullOrWhiteSpace(tripId);
        var hasStop = !string.IsNullOrWhiteSpace(stopId);
        var hasAgency = !string.IsNullOrWhiteSpace(agencyId);
        var hasRouteType = !string.IsNullOrWhiteSpace(routeType);
        var hasCause = !string.IsNullOrWhiteSpace(cause);
        var hasEffect = !string.IsNullOrWhiteSpace(effect);

        // An alert passes only if every active filter equals its field, ignoring case. With only
        // route "r1" given, alerts for route "R1" pass whatever their trip, stop or cause. With no
        // filters set, every alert passes.
        return alert =>
        {
            if (hasRoute && !string.Equals(alert.RouteId, routeId, StringComparison.OrdinalIgnoreCase))
                return false;

            if (hasTrip && !string.Equals(alert.TripId, tripId, StringComparison.OrdinalIgnoreCase))
                return false;

            if (hasStop && !string.Equals(alert.StopId, stopId, StringComparison.OrdinalIgnoreCase))
                return false;

            if (hasAgency && !string.Equals(alert.AgencyId, agencyId, StringComparison.OrdinalIgnoreCase))
                return false;

            if (hasRouteType && !string.Equals(alert.RouteType, routeType, StringComparison.OrdinalIgnoreCase))
                return false;

            if (hasCause && !string.Equals(alert.Cause, cause, StringComparison.OrdinalIgnoreCase))
                return false;

            if (hasEffect && !string.Equals(alert.Effect, effect, StringComparison.OrdinalIgnoreCase))
                return false;

            return true;
        };
    }
}
