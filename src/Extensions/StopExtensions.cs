using Prireto.Common.Core.Extensions;
using Prireto.Integration.GTFS.DataAccess.Domain;
using MaestroDataBase = Prireto.Integration.GTFS.Entities;

namespace Prireto.Integration.GTFS.DataAccess.PostgreSQL.Extensions
{
    internal static class StopExtensions
    {
        /// <summary>
        /// Maps a stored stop to its transfer object field by field. Name and WheelchairBoarding go
        /// through OrEmpty, so missing values there become empty text;
        /// every other field keeps null as it is.
        /// </summary>
        internal static StopDto ToStopDto(this MaestroDataBase.Stop source)
        {
            // LocationType is nullable here, so a missing value stays null in the DTO instead of
            // being turned into text.
            return new StopDto
            {
                Id = source.Id,
                Code = source.Code,
                Name = source.Name.OrEmpty(),
                TtsName = source.TtsName,
                Description = source.Description,
                Latitude = source.Latitude,
                Longitude = source.Longitude,
                Zone = source.Zone,
                Url = source.Url,
                LocationType = source.LocationType?.ToString(),
                ParentStation = source.ParentStation,
                Timezone = source.Timezone,
                WheelchairBoarding = source.WheelchairBoarding.OrEmpty(),
                LevelId = source.LevelId,
                PlatformCode = source.PlatformCode
            };
        }
    }
}
