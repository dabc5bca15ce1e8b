/*
 * Flattens a realtime stop-time update into a StopTimeUpdateDto row, splitting its arrival and
 * departure events into separate delay, time and uncertainty columns and stamping the row with the
 * feed id, the parent trip-update key and the optional stop key resolved by the caller.
 */
using Prireto.Integration.GTFS.DataAccess.Domain;
using Prireto.Integration.GTFS.Domain;

namespace Prireto.Integration.GTFS.DataAccess.PostgreSQL.Extensions
{
    internal static class MTStopTimeUpdateExtensions
    {        
        internal static StopTimeUpdateDto ToStopTimeUpdateDto(this MTStopTimeUpdate source, long realtimeFeedId, long tripUpdatePk, long? stopPk)
        {
            // Arrival and Departure are dereferenced directly, so the source must carry both event
            // objects.
            return new StopTimeUpdateDto
            {
                StopSequence = source.StopSequence,
                StopId = source.StopId,
                StopPk = stopPk,
                ArrivalDelay = source.Arrival.Delay,
                ArrivalTime = source.Arrival.Time,
                ArrivalUncertainty = source.Arrival.Uncertainty,
                DepartureDelay = source.Departure.Delay,
                DepartureTime = source.Departure.Time,
                DepartureUncertainty = source.Departure.Uncertainty,
                ScheduleRelationship = source.ScheduleRelationship,
                TripId = source.TripId,
                TripUpdateId = source.TripUpdateId,
                TripUpdatePk = tripUpdatePk,
                RealtimeFeedId = realtimeFeedId
            };
        }
    }
}
