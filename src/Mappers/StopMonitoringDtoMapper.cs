/*
 * Turns stop-monitoring query rows into StopMonitoringDto objects for one result set. The
 * constructor resolves the ordinal of each needed column once from a sample record and keeps the
 * name rules and title-case flag; Map then reads every row by those ordinals and runs the display
 * names (stop, platform, TTS, route long name, headsign, origin and destination) through
 * ModifyName. ModifyName applies the rules, optionally title-cases the result, and memoizes it in
 * a per-instance cache, so reusing one mapper for all rows of a reader lets repeated names be
 * converted only once.
 */
using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Data;
using System.Diagnostics.CodeAnalysis;
using Prireto.Common.Core.Extensions;
using Prireto.Integration.GTFS.DataAccess.Domain;

namespace Prireto.Integration.GTFS.DataAccess.PostgreSQL.Mappers
{
    /// <summary>
    /// Mapper class for mapping database records to DTO objects
    /// Optimized with ordinal caching for faster performance
    /// </summary>
    [SuppressMessage("ReSharper", "StringLiteralTypo")]
    public class StopMonitoringDtoMapper
    {
        /// <summary>
        /// Name conversion rules handed to Normalize; when empty and title-casing is off, names
        /// pass through untouched. The field keeps the caller's dictionary by reference rather than
        /// a copy.
        /// </summary>
        private IDictionary<string, string> _rules;
        /// <summary>
        /// When true, ModifyName title-cases each name after the rules have been applied; when
        /// false only the rules are applied.
        /// </summary>
        private bool _modifyStopName;
        
        // Cache ordinals for better performance during bulk operations
        private readonly int _ordStopId;
        private readonly int _ordStopSequence;
        private readonly int _ordStopName;
        private readonly int _ordStopPlatformName;
        private readonly int _ordStopPlatformCode;
        private readonly int _ordTtsStopName;
        private readonly int _ordStopLongitude;
        private readonly int _ordStopLatitude;
        private readonly int _ordStopScheduleRelationship;
        
        private readonly int _ordRouteId;
        private readonly int _ordRouteShortName;
        private readonly int _ordRouteLongName;
        private readonly int _ordRouteDescription;
        private readonly int _ordRouteShortcut;
        private readonly int _ordRouteType;
        private readonly int _ordRouteColor;
        private readonly int _ordRouteTextColor;
        
        private readonly int _ordTripId;
        private readonly int _ordTripScheduleRelationship;
        private readonly int _ordTripHeadsign;
        /// <summary>
        /// Resolved from the same direction_id column as _ordDirectionId, so TripDirectionId and
        /// DirectionId always hold the same value.
        /// </summary>
        private readonly int _ordTripDirectionId;
        
        private readonly int _ordAimedArrivalDate;
        private readonly int _ordAimedDepartureDate;
        private readonly int _ordExpectedArrivalDate;
        private readonly int _ordExpectedDepartureDate;
        
        private readonly int _ordOriginStopId;
        private readonly int _ordOriginStopName;
        private readonly int _ordOriginDepartureDate;
        
        private readonly int _ordDestinationStopId;
        private readonly int _ordDestinationStopName;
        private readonly int _ordDestinationArrivalDate;
        
        private readonly int _ordPositionLongitude;
        private readonly int _ordPositionLatitude;
        private readonly int _ordPositionBearing;
        private readonly int _ordPositionSpeed;
        
        private readonly int _ordAgencyId;
        private readonly int _ordDirectionId;
        private readonly int _ordBlockId;
        private readonly int _ordShapeId;
        private readonly int _ordVehicleLabel;
        private readonly int _ordJourneyId;
        private readonly int _ordCongestionLevel;
        private readonly int _ordOccupancyStatus;
        private readonly int _ordCurrentStopSequence;
        private readonly int _ordCurrentStatus;
        private readonly int _ordArrivalDelay;
        private readonly int _ordArrivalMin;
        private readonly int _ordDepartureDelay;
        private readonly int _ordShapeDistTravelled;
        private readonly int _ordRecordedAt;
        private readonly int _ordBikesAllowed;
        private readonly int _ordWheelchairBoarding;
        private readonly int _ordVersion;
        private readonly int _ordTripKey;
        private readonly int _ordStopKey;
        
        /// <summary>
        /// Maps a raw name to its converted form; filled by ModifyName only when rules or
        /// title-casing are in effect and never cleared, so it grows with the number of distinct
        /// names this mapper sees.
        /// </summary>
        private readonly Dictionary<string, string> _nameCache;
        
        /// <summary>
        /// Create an instance of the class by setting the reference dictionary of name conversion rules.
        /// The IDataRecord is used to cache ordinals for optimal mapping performance.
        /// </summary>
        /// <param name="record">The data record to cache ordinals from</param>
        /// <param name="rules">Dictionary of name conversion rules</param>
        /// <param name="modifyStopName">Whether to modify stop names based on rules</param>
        public StopMonitoringDtoMapper(IDataRecord record, IDictionary<string, string> rules, bool modifyStopName = false)
        {
            // The rules dictionary must not be null, because ModifyName reads its Count whenever a
            // name is not yet cached.
            _rules = rules;
            _modifyStopName = modifyStopName;
            
            // Cache ordinals for better performance during bulk operations
            _ordStopId = record.GetOrdinal("stop_id");
            // GetOrdinal throws when a column is missing, so the query must return every column
            // listed here, even ones a caller never uses; a dropped or renamed column fails when
            // the mapper is built rather than on each row.
            _ordStopSequence = record.GetOrdinal("stop_sequence");
            _ordStopName = record.GetOrdinal("stop_name");
            _ordStopPlatformName = record.GetOrdinal("stop_platform_name");
            _ordStopPlatformCode = record.GetOrdinal("stop_platform_code");
            _ordTtsStopName = record.GetOrdinal("tts_stop_name");
            _ordStopLongitude = record.GetOrdinal("stop_longitude");
            _ordStopLatitude = record.GetOrdinal("stop_latitude");
            _ordStopScheduleRelationship = record.GetOrdinal("stop_schedule_relationship");
            
            _ordRouteId = record.GetOrdinal("route_id");
            _ordRouteShortName = record.GetOrdinal("route_short_name");
            _ordRouteLongName = record.GetOrdinal("route_long_name");
            _ordRouteDescription = record.GetOrdinal("route_description");
            _ordRouteShortcut = record.GetOrdinal("route_shortcut");
            _ordRouteType = record.GetOrdinal("route_type");
            _ordRouteColor = record.GetOrdinal("route_color");
            _ordRouteTextColor = record.GetOrdinal("route_text_color");
            
            _ordTripId = record.GetOrdinal("trip_id");
            _ordTripScheduleRelationship = record.GetOrdinal("trip_schedule_relationship");
            _ordTripHeadsign = record.GetOrdinal("trip_headsign");
            _ordTripDirectionId = record.GetOrdinal("direction_id");
            
            _ordAimedArrivalDate = record.GetOrdinal("aimed_arrival_date");
            _ordAimedDepartureDate = record.GetOrdinal("aimed_departure_date");
            _ordExpectedArrivalDate = record.GetOrdinal("expected_arrival_date");
            _ordExpectedDepartureDate = record.GetOrdinal("expected_departure_date");
            
            _ordOriginStopId = record.GetOrdinal("origin_stop_id");
            _ordOriginStopName = record.GetOrdinal("origin_stop_name");
            _ordOriginDepartureDate = record.GetOrdinal("origin_departure_date");
            
            _ordDestinationStopId = record.GetOrdinal("destination_stop_id");
            _ordDestinationStopName = record.GetOrdinal("destination_stop_name");
            _ordDestinationArrivalDate = record.GetOrdinal("destination_arrival_date");
            
            _ordPositionLongitude = record.GetOrdinal("position_longitude");
            _ordPositionLatitude = record.GetOrdinal("position_latitude");
            _ordPositionBearing = record.GetOrdinal("position_bearing");
            _ordPositionSpeed = record.GetOrdinal("position_speed");
            
            _ordAgencyId = record.GetOrdinal("agency_id");
            // Same column as _ordTripDirectionId above.
            _ordDirectionId = record.GetOrdinal("direction_id");
            _ordBlockId = record.GetOrdinal("block_id");
            _ordShapeId = record.GetOrdinal("shape_id");
            _ordVehicleLabel = record.GetOrdinal("vehicle_label");
            _ordJourneyId = record.GetOrdinal("journey_id");
            _ordCongestionLevel = record.GetOrdinal("congestion_level");
            _ordOccupancyStatus = record.GetOrdinal("occupancy_status");
            _ordCurrentStopSequence = record.GetOrdinal("current_stop_sequence");
            _ordCurrentStatus = record.GetOrdinal("current_status");
            _ordArrivalDelay = record.GetOrdinal("arrival_delay");
            _ordArrivalMin = record.GetOrdinal("arrival_min");
            _ordDepartureDelay = record.GetOrdinal("departure_delay");
            _ordShapeDistTravelled = record.GetOrdinal("shape_dist_travelled");
            _ordRecordedAt = record.GetOrdinal("recorded_at");
            _ordBikesAllowed = record.GetOrdinal("bikes_allowed");
            _ordWheelchairBoarding = record.GetOrdinal("wheelchair_boarding");
            _ordVersion = record.GetOrdinal("version");
            _ordTripKey = record.GetOrdinal("trip_pk");
            _ordStopKey = record.GetOrdinal("stop_pk");
            
            // Starts empty for each mapper, so converted names never carry across mapper instances
            // or result sets.
            _nameCache = new Dictionary<string, string>();
        }
        
        /// <summary>
        /// Maps an IDataRecord to a StopMonitoringDto object using cached ordinals.
        /// </summary>
        /// <param name="record">The data record to map from</param>
        /// <returns>A mapped StopMonitoringDto object</returns>
        public StopMonitoringDto Map(IDataRecord record)
        {
            // Compute extended properties up front
            var stopScheduleRelationship = record.GetString(_ordStopScheduleRelationship);
            // A stop whose schedule relationship is Skipped in any letter case marks the row as a
            // detour: "SKIPPED" and "skipped" give true, "Scheduled" gives false. The value is
            // read with GetString and then dereferenced, so that column needs a value in every
            // row.
            var isDetour = stopScheduleRelationship.Equals("Skipped", StringComparison.OrdinalIgnoreCase);
            
            // Platform and TTS names are optional: null or empty values become null in the DTO and
            // never reach ModifyName, whereas the other names are passed to ModifyName without
            // such a check.
            var stopPlatformName = record.GetNullableString(_ordStopPlatformName);
            var ttsStopName = record.GetNullableString(_ordTtsStopName);
            
            // The aimed, origin and destination dates and RecordedAt are read with GetDateTime, so a
            // null in any of those columns fails the whole row.
            return new StopMonitoringDto
            {
                StopId = record.GetString(_ordStopId),
                StopSequence = record.GetInteger(_ordStopSequence),
                StopName = ModifyName(record.GetString(_ordStopName)),
                StopPlatformName = string.IsNullOrEmpty(stopPlatformName) ? null : ModifyName(stopPlatformName),
                StopPlatformCode = record.GetNullableString(_ordStopPlatformCode),
                TtsStopName = string.IsNullOrEmpty(ttsStopName) ? null : ModifyName(ttsStopName),
                StopLatitude = record.GetDouble(_ordStopLatitude),
                StopLongitude = record.GetDouble(_ordStopLongitude),
                
                RouteId = record.GetString(_ordRouteId),
                RouteShortName = record.GetString(_ordRouteShortName),
                RouteLongName = ModifyName(record.GetString(_ordRouteLongName)),
                RouteColor = record.GetString(_ordRouteColor),
                RouteTextColor = record.GetString(_ordRouteTextColor),
                RouteDescription = record.GetString(_ordRouteDescription),
                RouteShortcut = record.GetNullableString(_ordRouteShortcut),
                RouteType = record.GetString(_ordRouteType),
                
                TripId = record.GetString(_ordTripId),
                TripScheduleRelationship = record.GetString(_ordTripScheduleRelationship),
                TripHeadsign = ModifyName(record.GetString(_ordTripHeadsign)),
                TripDirectionId = record.GetInteger(_ordTripDirectionId),
                
                AimedArrivalDate = record.GetDateTime(_ordAimedArrivalDate),
                AimedDepartureDate = record.GetDateTime(_ordAimedDepartureDate),
                ExpectedArrivalDate = record.GetNullableDateTime(_ordExpectedArrivalDate),
                ExpectedDepartureDate = record.GetNullableDateTime(_ordExpectedDepartureDate),
                
                OriginStopId = record.GetString(_ordOriginStopId),
                OriginStopName = ModifyName(record.GetString(_ordOriginStopName)),
                OriginDepartureDate = record.GetDateTime(_ordOriginDepartureDate),
                
                DestinationStopId = record.GetString(_ordDestinationStopId),
                DestinationStopName = ModifyName(record.GetString(_ordDestinationStopName)),
                DestinationArrivalDate = record.GetDateTime(_ordDestinationArrivalDate),
                
                PositionLongitude = record.GetDouble(_ordPositionLongitude),
                PositionLatitude = record.GetDouble(_ordPositionLatitude),
                PositionBearing = record.GetDouble(_ordPositionBearing),
                PositionSpeed = record.GetDouble(_ordPositionSpeed),
                
                AgencyId = record.GetString(_ordAgencyId),
                DirectionId = record.GetInteger(_ordDirectionId),
                BlockId = record.GetLong(_ordBlockId),
                ShapeId = record.GetString(_ordShapeId),
                VehicleLabel = record.GetString(_ordVehicleLabel),
                JourneyId = record.GetString(_ordJourneyId),
                CongestionLevel = record.GetString(_ordCongestionLevel),
                OccupancyStatus = record.GetString(_ordOccupancyStatus),
                CurrentStopSequence = record.GetInteger(_ordCurrentStopSequence),
                CurrentStatus = record.GetString(_ordCurrentStatus),
                ArrivalDelay = record.GetInteger(_ordArrivalDelay),
                ArrivalMin = record.GetNullableInteger(_ordArrivalMin),
                DepartureDelay = record.GetInteger(_ordDepartureDelay),
                ShapeDistTravelled = record.GetNullableDouble(_ordShapeDistTravelled),
                BikesAllowed = record.GetNullableString(_ordBikesAllowed),
                WheelchairBoarding = record.GetString(_ordWheelchairBoarding),
                RecordedAt = record.GetDateTime(_ordRecordedAt),
                Version = record.GetString(_ordVersion),
                
                // Extended properties computed above
                StopScheduleRelationship = stopScheduleRelationship,
                IsDetour = isDetour,
                TripKey = record.GetLong(_ordTripKey),
                StopKey = record.GetLong(_ordStopKey)
            };
        }
        
        /// <summary>
        /// Modifies the input string based on predefined rules and optional title case conversion
        /// </summary>
        /// <param name="input">The string to modify</param>
        /// <returns>Modified string</returns>
        private string ModifyName(string input)
        {
            // The cache is consulted before the shortcut below; with no rules and title-casing off
            // nothing gets cached, so the lookup finds nothing and the input comes back unchanged.
            // A null input makes this dictionary lookup throw.
            if (_nameCache.TryGetValue(input, out var cachedValue))
                return cachedValue;
            
            // Skip processing entirely if no modifications are needed
            if (!_modifyStopName && _rules.Count == 0)
                return input;
            
            // Rules are applied first, so title-casing works on the already converted text.
            var result = input.Normalize(_rules, false);
            
            // Title-casing is the final step and is skipped when the flag is off, leaving the rule
            // output as it is.
            result = _modifyStopName ? result.ToTitleCase() : result;

            // Later calls with the same raw name return this stored value, e.g. a stop name
            // repeated on many rows is converted once per mapper; names already cached keep their
            // result even if the rules dictionary changes afterwards.
            _nameCache[input] = result;
            
            return result;
        }
    }
}
