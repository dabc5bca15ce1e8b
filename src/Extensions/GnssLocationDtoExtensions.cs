using System.Data;
using Prireto.Common.Core.Extensions;
using Prireto.Integration.GTFS.DataAccess.Domain;

namespace Prireto.Integration.GTFS.DataAccess.PostgreSQL.Extensions
{
    public static class GnssLocationDtoExtensions
    {
        /// <summary>
        /// Updates the <see cref="GnssLocationDto"/> instance with data from the current record of an <see cref="IDataReader"/>.
        /// </summary>
        /// <param name="dto">The <see cref="GnssLocationDto"/> instance to update.</param>
        /// <param name="reader">The <see cref="IDataReader"/> providing the data to update the instance with.</param>
        public static void UpdateFrom(this GnssLocationDto dto, IDataReader reader)
        {
            // Update the Latitude and Longitude properties with data from the reader
            dto.Latitude = reader.GetDouble("position_latitude");
            dto.Longitude = reader.GetDouble("position_longitude");

            // Get the speed from the reader; a standing vehicle keeps its speed of 0
            dto.Speed = reader.GetDouble("position_speed");
        }
    }
}
