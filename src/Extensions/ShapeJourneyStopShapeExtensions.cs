/*
 * Fills one point of a trip's shape from a query row: the trip id, the point's sequence number,
 * its coordinates and its distance, each read from the column of that name.
 */
namespace Prireto.Integration.GTFS.DataAccess.PostgreSQL.Extensions;

using Prireto.Common.Core.Extensions;
using Prireto.Integration.GTFS.Domain.API;
using System.Data;

public static class ShapeJourneyStopShapeExtensions
{
    public static void UpdateFrom(this ShapeJourneyStopShape thisItem, IDataRecord dataRecord)
    {
        thisItem.TripId = dataRecord.GetString("trip_id");
        thisItem.Sequence = dataRecord.GetInteger("sequence");
        thisItem.Latitude = dataRecord.GetDouble("latitude");
        thisItem.Longitude = dataRecord.GetDouble("longitude");
        thisItem.Distance = dataRecord.GetDouble("distance");
    }
}
