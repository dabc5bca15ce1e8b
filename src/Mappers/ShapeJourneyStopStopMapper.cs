/*
 * Converts rows of a stop query into ShapeJourneyStopStop values and rewrites each stop name
 * through caller-supplied rules. The constructor stores the rules and a flag and resolves column
 * positions by name. Map applies the rules to stop_name, and title-cases the result only when the
 * flag was set.
 */
using Prireto.Common.Core.Extensions;
using Prireto.Integration.GTFS.Domain.API;
using System.Data;

namespace Prireto.Integration.GTFS.DataAccess.PostgreSQL.Mappers
{
    public class ShapeJourneyStopStopMapper
    {
        private IDictionary<string, string> rules;
        private bool modifyStopName;

        private readonly int _ordArrivalMin;
        private readonly int _ordStopId;
        private readonly int _ordStopName;
        private readonly int _ordSequence;
        private readonly int _ordLatitude;
        private readonly int _ordLongitude;

        public ShapeJourneyStopStopMapper(IDataRecord record, IDictionary<string, string> rules, bool modifyStopName = false)
        {
            this.rules = rules;
            this.modifyStopName = modifyStopName;

            _ordArrivalMin = record.GetOrdinal("arrival_min");
            _ordStopId = record.GetOrdinal("stop_id");
            _ordStopName = record.GetOrdinal("stop_name");
            _ordSequence = record.GetOrdinal("sequence");
            _ordLatitude = record.GetOrdinal("latitude");
            _ordLongitude = record.GetOrdinal("longitude");
        }

        public ShapeJourneyStopStop Map(IDataRecord record)
        {
            // HasPassed depends only on whether arrival_min is non-null; its numeric value is not
            // used, so 0 and 45 both give true.
            var arrivalMin = record.GetNullableInteger(_ordArrivalMin);

            var stopName = record.GetString(_ordStopName);

            // The rules are applied to every name whatever modifyStopName is, and always before
            // any title-casing.
            stopName = stopName.Normalize(rules, false);

            return new ShapeJourneyStopStop
            {
                StopId = record.GetString(_ordStopId),
                StopName = modifyStopName ? stopName.ToTitleCase() : stopName,
                Sequence = record.GetInteger(_ordSequence),
                Latitude = record.GetDouble(_ordLatitude),
                Longitude = record.GetDouble(_ordLongitude),
                HasPassed = arrivalMin.HasValue
            };
        }
    }
}
