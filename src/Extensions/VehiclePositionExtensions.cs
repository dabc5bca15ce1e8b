/*
 * Converts database rows into vehicle positions and converts those positions into API train
 * positions. UpdateFrom overwrites an existing VehiclePosition with one record's columns,
 * including its Location. ToTrain then copies every field into a new TrainPosition with its own
 * Location object.
 */
using System.Data;
using Prireto.Common.Core.Extensions;
using Prireto.Integration.GTFS.DataAccess.Domain;

namespace Prireto.Integration.GTFS.DataAccess.PostgreSQL.Extensions;

public static class VehiclePositionExtensions
{
    /// <summary>
    /// Reads columns by name. The item's Location must already exist, because its coordinates are
    /// set on that object rather than replaced.
    /// </summary>
    public static void UpdateFrom(this VehiclePosition thisItem, IDataRecord dataRecord)
    {
        thisItem.AgencyId = dataRecord.GetString("agency_id");
        thisItem.RouteId = dataRecord.GetString("route_id");
        thisItem.StopId = dataRecord.GetString("stop_id");
        // Only the timestamp is read as nullable. The other columns are read as plain strings,
        // doubles or booleans.
        thisItem.Timestamp = dataRecord.GetNullableDateTime("vehicle_timestamp");
        thisItem.VehicleLabel = dataRecord.GetString("vehicle_label");
        thisItem.TripId = dataRecord.GetString("trip_id");
        thisItem.RouteType = dataRecord.GetString("route_type");
        thisItem.Location.Longitude = dataRecord.GetDouble("position_longitude");
        thisItem.Location.Latitude = dataRecord.GetDouble("position_latitude");
        thisItem.IsActive = dataRecord.GetBoolean("is_active");
    }

    /// <summary>
    /// A new API Location is built here, so changing the returned train's coordinates does not
    /// affect the source VehiclePosition.
    /// </summary>
    public static TrainPosition ToTrain(this VehiclePosition thisItem)
    {
        return new TrainPosition()
        {
            AgencyId = thisItem.AgencyId,
            RouteId = thisItem.RouteId,
            StopId = thisItem.StopId,
            Timestamp = thisItem.Timestamp,
            VehicleLabel = thisItem.VehicleLabel,
            TripId = thisItem.TripId,
            RouteType = thisItem.RouteType,
            IsActive = thisItem.IsActive,
            Location = new Prireto.Integration.GTFS.Domain.API.Location()
            {
                Longitude = thisItem.Location.Longitude,
                Latitude = thisItem.Location.Latitude
            }
        };
    }
}
