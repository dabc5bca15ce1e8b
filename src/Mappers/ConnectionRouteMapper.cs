/*
 * Turns one row of a connection query result into a ConnectionRoute. The constructor looks up each
 * column's position by name once. Map then reads values at those stored positions and converts
 * them: the route_type text goes through RouteTypeConverter, time-of-day columns become TimeOnly
 * values, and nullable columns stay nullable. The record given to the constructor must already
 * expose the result columns before Map is called.
 */
using Prireto.Common.Core.Extensions;
using Prireto.Integration.GTFS.Converters;
using Prireto.Integration.GTFS.Domain.API;
using System.Data;

namespace Prireto.Integration.GTFS.DataAccess.PostgreSQL.Mappers
{
    public class ConnectionRouteMapper
    {
        /// <summary>
        /// Map reads every column through this stored record.
        /// </summary>
        private IDataRecord _record;
        /// <summary>
        /// Column positions are resolved once in the constructor, so each Map call skips the name
        /// lookup.
        /// </summary>
        private readonly int _ordAgencyId;
        private readonly int _ordAgencyName;
        private readonly int _ordRouteId;
        private readonly int _ordRouteShortName;
        private readonly int _ordRouteLongName;
        private readonly int _ordRouteShortcut;
        private readonly int _ordRouteType;
        private readonly int _ordTripId;
        private readonly int _ordStopId;
        private readonly int _ordStopSequence;
        private readonly int _ordAimedArrivalTime;
        private readonly int _ordExpectedArrivalTime;
        private readonly int _ordArrivalDelay;
        private readonly int _ordAimedDepartureTime;
        private readonly int _ordExpectedDepartureTime;
        private readonly int _ordDepartureDelay;

        public ConnectionRouteMapper(IDataRecord record)
        {
            _record = record;
            // GetOrdinal throws when a named column is absent, so the result must contain all
            // sixteen columns listed here.
            _ordAgencyId = _record.GetOrdinal("agency_id");
            _ordAgencyName = _record.GetOrdinal("agency_name");
            _ordRouteId = _record.GetOrdinal("route_id");
            _ordRouteShortName = _record.GetOrdinal("route_short_name");
            _ordRouteLongName = _record.GetOrdinal("route_long_name");
            _ordRouteShortcut = _record.GetOrdinal("route_shortcut");
            _ordRouteType = _record.GetOrdinal("route_type");
            _ordTripId = _record.GetOrdinal("trip_id");
            _ordStopId = _record.GetOrdinal("stop_id");
            _ordStopSequence = _record.GetOrdinal("stop_sequence");
            _ordAimedArrivalTime = _record.GetOrdinal("aimed_arrival_time");
            _ordExpectedArrivalTime = _record.GetOrdinal("expected_arrival_time");
            _ordArrivalDelay = _record.GetOrdinal("arrival_delay");
            _ordAimedDepartureTime = _record.GetOrdinal("aimed_departure_time");
            _ordExpectedDepartureTime = _record.GetOrdinal("expected_departure_time");
            _ordDepartureDelay = _record.GetOrdinal("departure_delay");
        }

        /// <summary>
        /// Builds a ConnectionRoute from the current row of the stored record, using the positions
        /// cached by the constructor.
        /// </summary>
        public ConnectionRoute Map(IDataRecord dataRecord)
        {
            // route_type is read with GetString, so it must be non-null; RouteTypeConverter.From
            // turns the text into the route type value.
            var routeType = RouteTypeConverter.From(_record.GetString(_ordRouteType));
            // Expected times are nullable and stay null in the result. A present value is
            // converted to TimeOnly in the same way as the aimed times.
            var expectedArrival = _record.GetNullableTimeSpan(_ordExpectedArrivalTime);
            var expectedDeparture = _record.GetNullableTimeSpan(_ordExpectedDepartureTime);
            var shortName = _record.GetString(_ordRouteShortName);
            // A non-empty shortcut replaces route_short_name as RouteShortName. For example,
            // shortcut "12A" gives "12A", while a shortcut that is null or "" keeps the value read
            // from route_short_name.
            var shortcut = _record.GetNullableString(_ordRouteShortcut);

            // Aimed times must be non-null. A TimeSpan of 24 hours or more wraps to its time of day.
            return new ConnectionRoute
            {
                AgencyId = _record.GetString(_ordAgencyId),
                AgencyName = _record.GetString(_ordAgencyName),
                RouteId = _record.GetString(_ordRouteId),
                RouteShortName = string.IsNullOrEmpty(shortcut)
                    ? shortName
                    : shortcut,
                RouteLongName = _record.GetString(_ordRouteLongName),
                RouteType = routeType,
                TripId = _record.GetString(_ordTripId),
                StopId = _record.GetString(_ordStopId),
                StopSequence = _record.GetInteger(_ordStopSequence),
                AimedArrivalTime = TimeOnly.MinValue.Add(_record.GetTimeSpan(_ordAimedArrivalTime)),
                ExpectedArrivalTime = expectedArrival == null
                    ? null
                    : TimeOnly.MinValue.Add(expectedArrival.Value),
                ArrivalDelay = _record.GetNullableInteger(_ordArrivalDelay),
                AimedDepartureTime = TimeOnly.MinValue.Add(_record.GetTimeSpan(_ordAimedDepartureTime)),
                ExpectedDepartureTime = expectedDeparture == null
                    ? null
                    : TimeOnly.MinValue.Add(expectedDeparture.Value),
                DepartureDelay = _record.GetNullableInteger(_ordDepartureDelay),
            };
        }
    }
}
