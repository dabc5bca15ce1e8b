/*
 * Builds a CalendarDateDto from a calendar-date exception, storing the exception type as its
 * ToString text and attaching the caller-supplied key of the parent calendar, which may be null.
 */
using Prireto.Integration.GTFS.DataAccess.Domain;
using Prireto.Integration.GTFS.Entities;

namespace Prireto.Integration.GTFS.DataAccess.PostgreSQL.Extensions
{
    internal static class CalendarDateExtensions
    {        
        internal static CalendarDateDto ToCalendarDateDto(this CalendarDate source, long? calendarPk)
        {
            return new CalendarDateDto
            {
                ServiceId = source.ServiceId,
                Date = source.Date,
                ExceptionType = source.ExceptionType.ToString(),
                CalendarPk = calendarPk
            };
        }
    }
}
