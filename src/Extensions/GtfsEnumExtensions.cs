/*
 * Compares a vehicle status string with an MTVehicleStopStatus by the enum value's name, ignoring
 * case under the invariant culture.
 */
using System;
using Prireto.Integration.GTFS.Domain;

namespace Prireto.Integration.GTFS.DataAccess.PostgreSQL.Extensions
{
    public static class GtfsEnumExtensions
    {
        #region MTVehicleStopStatus Extensions
        public static bool IsVehicleStatusEqualsTo(this string vehicleStatus, MTVehicleStopStatus stopStatus)
        {
            // A null or empty status never matches any enum value.
            if(string.IsNullOrEmpty(vehicleStatus))
                return false;
            
            return vehicleStatus.Equals(stopStatus.ToString(), StringComparison.InvariantCultureIgnoreCase);
        }
        #endregion
    }
}
