/*
 * Turns one coordinate point into a new shape record for a given trip and realtime feed, copying
 * the point's sequence and position unchanged.
 */
using Prireto.Common.DataAccess.Domain;
using Prireto.Integration.GTFS.DataAccess.Domain;

namespace Prireto.Integration.GTFS.DataAccess.PostgreSQL.Extensions;

public static class MTGeoCoordinateExtensions
{
    /// <summary>
    /// Trip and feed ids come from the caller, so one coordinate can yield records for several
    /// trips.
    /// </summary>
    public static NewShapeDto ToNewShapeDto(
        this MTGeoCoordinate thisItem,
        string tripId,
        long realtimeFeedId)
    {
        return new NewShapeDto
        {
            TripId = tripId,
            Sequence = thisItem.Sequence,
            Latitude = thisItem.Latitude,
            Longitude = thisItem.Longitude,
            RealtimeFeedId = realtimeFeedId,
        };
    }
}
