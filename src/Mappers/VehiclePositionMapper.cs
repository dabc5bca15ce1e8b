/*
 * Reads vehicle positions from a query result: the constructor looks up each column's ordinal once
 * by name, and Map then reads the current row through those ordinals. Build the mapper from a
 * record of the same result set it will map, because ordinals are positions within that set's
 * column list.
 */
using System.Data;
using System.Diagnostics.CodeAnalysis;
using Prireto.Common.Core.Extensions;
using Prireto.Integration.GTFS.DataAccess.Domain;
using Prireto.Integration.GTFS.Domain.API;

namespace Prireto.Integration.GTFS.DataAccess.PostgreSQL.Mappers
{
    /// <summary>
    /// Encapsulates a record mapping for VehiclePosition
    /// Ordinals are resolved once per result-set and stored as fields.
    /// Row evaluation is less expensive
    /// </summary>
    public class VehiclePositionMapper
    {
        private readonly int _ordAgencyId;
        private readonly int _ordRouteId;
        private readonly int _ordTripId;
        private readonly int _ordStopId;
        private readonly int _ordVehicleLabel;
        private readonly int _ordLatitude;
        private readonly int _ordLongitude;
        private readonly int _ordTimestamp;
        private readonly int _ordRouteType;
        private readonly int _ordIsActive;
        private readonly int _ordTripKey;

        /// <summary>
        /// GetOrdinal throws if the result set lacks any of these eleven columns, so a query that
        /// drops or renames one fails here, before any row is read.
        /// </summary>
        public VehiclePositionMapper(IDataRecord record)
        {
            _ordAgencyId     = record.GetOrdinal("agency_id");
            _ordRouteId      = record.GetOrdinal("route_id");
            _ordTripId       = record.GetOrdinal("trip_id");
            _ordStopId       = record.GetOrdinal("stop_id");
            _ordVehicleLabel = record.GetOrdinal("vehicle_label");
            // Latitude and longitude are later read with GetDouble rather than a nullable getter,
            // so rows need a position, while the ids, label, route type, trip key and timestamp
            // are read with nullable getters.
            _ordLatitude     = record.GetOrdinal("position_latitude");
            _ordLongitude    = record.GetOrdinal("position_longitude");
            _ordTimestamp    = record.GetOrdinal("vehicle_timestamp");
            _ordRouteType    = record.GetOrdinal("route_type");
            _ordIsActive     = record.GetOrdinal("is_active");
            _ordTripKey      = record.GetOrdinal("trip_pk");
        }

        /// <summary>
        /// Reads the current row using the cached ordinals. 
        /// </summary>
        public VehiclePosition Map(IDataRecord record) 
            => new()
        {
            AgencyId     = record.GetNullableString(_ordAgencyId),
            RouteId      = record.GetNullableString(_ordRouteId),
            TripId       = record.GetNullableString(_ordTripId),
            TripKey      = record.GetNullableLong(_ordTripKey),
            StopId       = record.GetNullableString(_ordStopId),
            VehicleLabel = record.GetNullableString(_ordVehicleLabel),
            Location     = new Location { Longitude = record.GetDouble(_ordLongitude), Latitude = record.GetDouble(_ordLatitude) },
            Timestamp    = record.GetNullableDateTime(_ordTimestamp),
            RouteType    = record.GetNullableString(_ordRouteType),
            IsActive     = record.GetBooleanFixed(_ordIsActive)
        };
    }
}
