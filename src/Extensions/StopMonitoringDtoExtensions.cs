/*
 * Copies, reads and reshapes stop monitoring rows. Clone and CreateBaseClone produce separate
 * objects from an existing row. ToStaticDto reads a timetable row from an open reader with the
 * stop name normalized by the rules. Transform turns a row into a stop entry of a journey view.
 */
namespace Prireto.Integration.GTFS.DataAccess.PostgreSQL.Extensions;

using Prireto.Common.Core.Extensions;
using Prireto.Integration.GTFS.DataAccess.Domain;
using Prireto.Integration.GTFS.Domain.API;
using System;
using System.Collections.Generic;
using System.Data.Common;

public static class StopMonitoringDtoExtensions
{
    /// <summary>
    /// Field-by-field copy so later edits do not affect the source. It keeps the trip and stop keys
    /// and the arrival dates that the stop monitoring fallback reads; the flags keep their defaults.
    /// </summary>
    public static StopMonitoringDto Clone(this StopMonitoringDto source) =>
        new()
        {
            StopId = source.StopId,
            StopSequence = source.StopSequence,
            TripKey = source.TripKey,
            StopKey = source.StopKey,
            AimedArrivalDate = source.AimedArrivalDate,
            ExpectedArrivalDate = source.ExpectedArrivalDate,
            StopName = source.StopName,
            TtsStopName = source.TtsStopName,
            StopLongitude = source.StopLongitude,
            StopLatitude = source.StopLatitude,
            StopScheduleRelationship = source.StopScheduleRelationship,
            RouteId = source.RouteId,
            RouteShortName = source.RouteShortName,
            RouteLongName = source.RouteLongName,
            RouteDescription = source.RouteDescription,
            RouteShortcut = source.RouteShortcut,
            RouteType = source.RouteType,
            RouteColor = source.RouteColor,
            RouteTextColor = source.RouteTextColor,
            TripId = source.TripId,
            TripScheduleRelationship = source.TripScheduleRelationship,
            TripHeadsign = source.TripHeadsign,
            TripDirectionId = source.TripDirectionId,
            AimedDepartureDate = source.AimedDepartureDate,
            ExpectedDepartureDate = source.ExpectedDepartureDate,
            OriginStopId = source.OriginStopId,
            OriginStopName = source.OriginStopName,
            OriginDepartureDate = source.OriginDepartureDate,
            DestinationStopId = source.DestinationStopId,
            DestinationStopName = source.DestinationStopName,
            DestinationArrivalDate = source.DestinationArrivalDate,
            PositionLongitude = source.PositionLongitude,
            PositionLatitude = source.PositionLatitude,
            PositionBearing = source.PositionBearing,
            PositionSpeed = source.PositionSpeed,
            AgencyId = source.AgencyId,
            DirectionId = source.DirectionId,
            BlockId = source.BlockId,
            ShapeId = source.ShapeId,
            VehicleLabel = source.VehicleLabel,
            JourneyId = source.JourneyId,
            CongestionLevel = source.CongestionLevel,
            OccupancyStatus = source.OccupancyStatus,
            CurrentStopSequence = source.CurrentStopSequence,
            CurrentStatus = source.CurrentStatus,
            ArrivalDelay = source.ArrivalDelay,
            ArrivalMin = source.ArrivalMin,
            DepartureDelay = source.DepartureDelay,
            ShapeDistTravelled = source.ShapeDistTravelled,
            RecordedAt = source.RecordedAt,
            BikesAllowed = source.BikesAllowed,
            WheelchairBoarding = source.WheelchairBoarding,
            Version = source.Version
        };

    /// <summary>
    /// Starts a new row that shares only the trip, vehicle, agency, route and headsign fields with
    /// the source. Stop, time, position and delay fields stay at their defaults, and the detour and
    /// realtime flags are set to false explicitly.
    /// </summary>
    public static StopMonitoringDto CreateBaseClone(this StopMonitoringDto src) =>
        new()
        {
            TripId = src.TripId,
            VehicleLabel = src.VehicleLabel,
            AgencyId = src.AgencyId,
            RouteId = src.RouteId,
            RouteShortName = src.RouteShortName,
            RouteLongName = src.RouteLongName,
            RouteColor = src.RouteColor,
            RouteTextColor = src.RouteTextColor,
            TripHeadsign = src.TripHeadsign,
            TripDirectionId = src.TripDirectionId,
            IsDetour = false,
            IsRealtime = false
        };

    /// <summary>
    /// Reads one scheduled stop call from the reader's current row, leaving the realtime, route,
    /// vehicle and position fields unset. The query must supply every column named here, and
    /// shape_dist_travelled is the only one read as nullable.
    /// </summary>
    public static StopMonitoringDto ToStaticDto(
        this DbDataReader reader,
        IDictionary<string, string> rules,
        bool modifyStopName = false)
    {
        // Unlike ToStop, the rules run before title-casing here, so they see the name as stored.
        var stopName = reader.GetString("stop_name");
        stopName = stopName.Normalize(rules);

        return new StopMonitoringDto
        {
            StopId = reader.GetString("stop_id"),
            StopName = modifyStopName ? stopName.ToTitleCase() : stopName,
            StopSequence = reader.GetInteger("stop_sequence"),
            ShapeDistTravelled = reader.GetNullableDouble("shape_dist_travelled"),
            AimedArrivalDate = reader.GetDateTime("aimed_arrival_date"),
            AimedDepartureDate = reader.GetDateTime("aimed_departure_date"),
            TripId = reader.GetString("trip_id"),
            TripHeadsign = reader.GetString("trip_headsign"),
            ShapeId = reader.GetString("shape_id"),
            BlockId = reader.GetLong("block_id")
        };
    }

    /// <summary>
    /// IsDetour is reported as IsSkipped in the journey view, while IsPassed and IsReplacement
    /// carry over under their own meaning.
    /// </summary>
    public static ShapeJourneyStopStop Transform(this StopMonitoringDto dto)
    {
        return new ShapeJourneyStopStop
        {
            StopId = dto.StopId,
            StopName = dto.StopName,
            Sequence = dto.StopSequence,
            Latitude = dto.StopLatitude,
            Longitude = dto.StopLongitude,
            HasPassed = dto.IsPassed,
            IsSkipped = dto.IsDetour,
            IsReplacement = dto.IsReplacement
        };
    }
}
