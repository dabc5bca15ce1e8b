/*
 * Maps a calendar entity to a CalendarDto by copying the service id, the seven weekday flags and
 * the start and end dates unchanged; nothing is validated, so whatever flags and date range the
 * source holds pass straight through.
 */
using Prireto.Integration.GTFS.DataAccess.Domain;
using Prireto.Integration.GTFS.Entities;

namespace Prireto.Integration.GTFS.DataAccess.PostgreSQL.Extensions
{
    internal static class CalendarExtensions
    {       
        internal static CalendarDto ToCalendarDto(this Calendar source)
        {
            return new CalendarDto
            {
                ServiceId = source.ServiceId,
                Monday = source.Monday,
                Tuesday = source.Tuesday,
                Wednesday = source.Wednesday,
                Thursday = source.Thursday,
                Friday = source.Friday,
                Saturday = source.Saturday,
                Sunday = source.Sunday,
                StartDate = source.StartDate,
                EndDate = source.EndDate
            };
        }
    }
}
