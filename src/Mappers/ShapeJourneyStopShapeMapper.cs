/*
 * Converts rows of a shape query into ShapeJourneyStopShape points. Column positions are resolved
 * by name in the constructor and reused by every Map call. Map reads from the record passed to it,
 * so one mapper built from the first row can serve each following row of the same result.
 */
using Prireto.Common.Core.Extensions;
using Prireto.Integration.GTFS.Domain.API;
using System.Data;

namespace Prireto.Integration.GTFS.DataAccess.PostgreSQL.Mappers
{
    public class ShapeJourneyStopShapeMapper
    {
        private readonly int _ordTripId;
        private readonly int _ordTripPk;
        private readonly int _ordSequence;
        private readonly int _ordLatitude;
        private readonly int _ordLongitude;
        private readonly int _ordDistance;

        public ShapeJourneyStopShapeMapper(IDataRecord record)
        {
            _ordTripId = record.GetOrdinal("trip_id");
            _ordTripPk = record.GetOrdinal("trip_pk");
            _ordSequence = record.GetOrdinal("sequence");
            _ordLatitude = record.GetOrdinal("latitude");
            _ordLongitude = record.GetOrdinal("longitude");
            _ordDistance = record.GetOrdinal("distance");
        }

        public ShapeJourneyStopShape Map(IDataRecord record)
        {
            // Distance is the only nullable column here; trip_pk is read as a long, sequence as an
            // integer, and both coordinates as doubles.
            return new ShapeJourneyStopShape
            {
                TripId = record.GetString(_ordTripId),
                TripPk = record.GetLong(_ordTripPk),
                Sequence = record.GetInteger(_ordSequence),
                Distance = record.GetNullableDouble(_ordDistance),
                Latitude = record.GetDouble(_ordLatitude),
                Longitude = record.GetDouble(_ordLongitude)
            };
        }
    }
}
