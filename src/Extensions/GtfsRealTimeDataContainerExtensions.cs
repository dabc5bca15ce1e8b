/*
 * Flattens a realtime data container into a RealTimeFeedDto, pairing each vehicle-positions value
 * with its trip-updates counterpart (the Vp and Tu suffixes) and carrying both raw payloads along.
 */
using Prireto.Integration.GTFS.DataAccess.Domain;

namespace Prireto.Integration.GTFS.DataAccess.PostgreSQL.Extensions
{
    public static class GtfsRealTimeDataContainerExtensions
    {       
        public static RealTimeFeedDto ToRealTimeFeedDto(this GtfsRealTimeDataContainer thisItem)
        {
            // The Code is set to "ready" for every DTO built here; nothing in the container
            // affects it.
            return new RealTimeFeedDto
            {
                // GtfsRealtimeVersion
                GtfsRealtimeVersionVp = thisItem.GtfsRealtimeVersionVehiclePositions,
                GtfsRealtimeVersionTu = thisItem.GtfsRealtimeVersionTripUpdates,
                
                // Timestamp
                TimestampVp = thisItem.TimestampVehiclePositions,
                TimestampTu = thisItem.TimestampTripUpdates,
                
                // Incrementality
                IncrementalityVp = thisItem.IncrementalityVehiclePositions,
                IncrementalityTu = thisItem.IncrementalityTripUpdates,
                
                RawTripUpdates = thisItem.RawTripUpdates,
                RawVehiclePositions = thisItem.RawVehiclePositions,

                Code = "ready"
            };
        }

    }
}
