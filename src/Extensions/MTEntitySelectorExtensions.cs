/*
 * Maps alert entity selectors to EntitySelectorDto rows using database keys the caller has already
 * resolved, tests whether a selector applies to a vehicle position, and gathers selectors from
 * arrays into a set.
 */
using System.Collections.Generic;
using Prireto.Integration.GTFS.DataAccess.Domain;
using Prireto.Integration.GTFS.Domain;

namespace Prireto.Integration.GTFS.DataAccess.PostgreSQL.Extensions
{
    public static class MTEntitySelectorExtensions
    {
        internal static EntitySelectorDto ToEntitySelectorDto(this MTEntitySelector source, long alertPk, long? agencyPk, long? routePk, long? stopPk, long? tripPk)
        {
            return new EntitySelectorDto
            {
                AlertId = source.AlertId,
                AlertPk = alertPk,
                AgencyId = source.AgencyId,
                AgencyPk = agencyPk,
                RouteId = source.RouteId,
                RouteType = source.RouteType,
                RoutePk = routePk,
                StopId = source.StopId,
                StopPk = stopPk,
                TripId = source.TripId,
                TripPk = tripPk,
                TripRouteId = source.TripRouteId,
                DirectionId = source.TripDirectionId,
                TripStartTime = source.TripStartTime,
                TripStartDate = source.TripStartDate,
                ScheduleRelationship = source.TripScheduleRelationship
            };
        }

        /// <summary>
        /// Each non-blank selector field must equal the vehicle's value exactly (ordinal,
        /// case-sensitive), while blank or whitespace fields act as wildcards. E.g. a selector
        /// holding only RouteId "12" matches any vehicle on route "12" whatever its trip or stop,
        /// and an all-blank selector matches every vehicle.
        /// </summary>
        public static bool Matches(this MTEntitySelector selector, VehiclePosition vehicle)
        {
            if (!string.IsNullOrWhiteSpace(selector.AgencyId) && selector.AgencyId != vehicle.AgencyId)
                return false;
            if (!string.IsNullOrWhiteSpace(selector.RouteId) && selector.RouteId != vehicle.RouteId)
                return false;
            if (!string.IsNullOrWhiteSpace(selector.TripId) && selector.TripId != vehicle.TripId)
                return false;
            if (!string.IsNullOrWhiteSpace(selector.StopId) && selector.StopId != vehicle.StopId)
                return false;
            if (!string.IsNullOrWhiteSpace(selector.RouteType) && selector.RouteType != vehicle.RouteType)
                return false;

            return true;
        }

        /// <summary>
        /// A null array is ignored; a selector the set already holds, by the set's equality
        /// comparer, is not added a second time.
        /// </summary>
        public static void AddItems(this HashSet<MTEntitySelector> result, MTEntitySelector[] selectors)
        {
            if(selectors is null)
                return;
            foreach (var selector in selectors)
            {
                result.Add(selector);
            }
        }
    }
}
