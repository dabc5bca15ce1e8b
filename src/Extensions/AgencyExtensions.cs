/*
 * Copies an agency's id, name, URL, timezone, language code, phone, fare URL and email one-to-one
 * into an AgencyDto, with no conversion or defaulting, so a null source property stays null in the
 * DTO.
 */
using Prireto.Integration.GTFS.DataAccess.Domain;
using Prireto.Integration.GTFS.Entities;

namespace Prireto.Integration.GTFS.DataAccess.PostgreSQL.Extensions
{
    internal static class AgencyExtensions
    {   
        internal static AgencyDto ToAgencyDto(this Agency source)
        {
            return new AgencyDto
            {
                Id = source.Id,
                Name = source.Name,
                URL = source.URL,
                Timezone = source.Timezone,
                LanguageCode = source.LanguageCode,
                Phone = source.Phone,
                FareURL = source.FareURL,
                Email = source.Email
            };
        }
    }
}
