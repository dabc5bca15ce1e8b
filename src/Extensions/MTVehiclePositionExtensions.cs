/*
 * Maps a realtime vehicle position onto the object stored for it. The caller passes in the feed id
 * and the stop, trip and route keys it has already resolved. Enumerated states are stored as their
 * names. The vehicle label is cut down to its last bracketed token when it has one.
 */
namespace Prireto.Integration.GTFS.DataAccess.PostgreSQL.Extensions;

using Prireto.Integration.GTFS.DataAccess.Domain;
using Prireto.Integration.GTFS.Domain;
using System.Text.RegularExpressions;

internal static class MTVehiclePositionExtensions
{
    internal static VehiclePositionDto ToVehiclePositionDto(this MTVehiclePosition source, long realtimeFeedId, long? stopPk, long? tripPk, long? routePk)
    {
        return new VehiclePositionDto
        {
            VehicleId = source.VehicleId ?? 0L,
            VehicleLabel = source.Label?.ToNormalLabel(),
            VehicleLicensePlate = source.LicensePlate,
            StopId = source.StopId,
            StopPk = stopPk,
            CurrentStatus = source.CurrentStatus.ToString(),
            PositionLatitude = source.Latitude,
            PositionLongitude = source.Longitude,
            PositionBearing = source.Bearing,
            PositionOdometer = source.Odometer,
            PositionSpeed = source.Speed,
            TripId = source.TripId,
            TripPk = tripPk,
            TripDirectionId = source.TripDirectionId,
            TripRouteId = source.TripRouteId,
            RoutePk = routePk,
            TripStartDate = source.TripStartDate,
            TripStartTime = source.TripStartTime,
            Timestamp = source.Timestamp,
            CurrentStopSequence = source.CurrentStopSequence,
            OccupancyStatus = source.OccupancyStatus.ToString(),
            CongestionLevel = source.CongestionLevel.ToString(),
            Active = source.Active,
            Version = source.Version,
            RealtimeFeedId = realtimeFeedId
        };
    }

    private static string? ToNormalLabel(this string label)
    {
        if (string.IsNullOrWhiteSpace(label))
            return null;

        // This takes the word characters inside the last pair of square brackets, so "Bus [12]
        // [A7]" gives "A7". A label with no bracketed word is kept whole, and a blank label
        // becomes null.
        var matches = Regex.Matches(label, @"\[(\w+)\]");

        return matches.Count > 0 ? matches[^1].Groups[1].Value : label;
    }
}
