/*
 * Builds a TripUpdateDto from a realtime trip update, attaching the feed id and the optional trip
 * and route keys that the caller looked up.
 */
using Prireto.Integration.GTFS.DataAccess.Domain;
using Prireto.Integration.GTFS.Domain;

namespace Prireto.Integration.GTFS.DataAccess.PostgreSQL.Extensions
{
    internal static class MTTripUpdateExtensions
    {        
        internal static TripUpdateDto ToTripUpdateDto(this MTTripUpdate source, long realtimeFeedId, long? tripPk, long? routePk)
        {
            // A missing vehicle id or direction id is stored as its type's default value instead
            // of null, and the schedule relationship is stored as its ToString text.
            return new TripUpdateDto
            {
                Id = source.Id,
                VehicleId = source.VehicleId.GetValueOrDefault(),
                TripId = source.TripId,
                TripPk = tripPk,
                RouteId = source.TripRouteId,
                RoutePk = routePk,
                Timestamp = source.Timestamp,
                VehicleLabel = source.VehicleLabel,
                VehicleLicensePlate = source.VehicleLicensePlate,
                DirectionId = source.TripDirectionId.GetValueOrDefault(),
                TripStartDate = source.TripStartDate,
                TripStartTime = source.TripStartTime,
                ScheduleRelationship = source.ScheduleRelationship.ToString(),
                Active = source.Active,
                Version = source.Version,
                RealtimeFeedId = realtimeFeedId
            };
        }
    }
}
