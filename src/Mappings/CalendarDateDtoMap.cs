/*
 * Maps CalendarDateDto to the calendar_date table with a composite key of ServiceId and Date.
 */
using Prireto.Common.DataAccess;
using Prireto.Integration.GTFS.DataAccess.Domain;
using Microsoft.EntityFrameworkCore.Metadata.Builders;

namespace Prireto.Integration.GTFS.DataAccess.PostgreSQL.Mappings;

    public class CalendarDateDtoMap : EntityTypeConfiguration<CalendarDateDto>
    {
        protected override void BaseConfigure(EntityTypeBuilder<CalendarDateDto> builder)
        {
            builder.ToTable("calendar_date");
            // A ServiceId may repeat on different dates, but a repeated ServiceId and Date pair
            // conflicts.
            builder.HasKey(b => new { b.ServiceId, b.Date });
        }
    }
