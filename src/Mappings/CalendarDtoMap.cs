/*
 * Maps CalendarDto to the calendar table, keyed by ServiceId alone.
 */
using Prireto.Common.DataAccess;
using Prireto.Integration.GTFS.DataAccess.Domain;
using Microsoft.EntityFrameworkCore.Metadata.Builders;

namespace Prireto.Integration.GTFS.DataAccess.PostgreSQL.Mappings;

    public class CalendarDtoMap : EntityTypeConfiguration<CalendarDto>
    {
        protected override void BaseConfigure(EntityTypeBuilder<CalendarDto> builder)
        {
            builder.ToTable("calendar");
            // Unlike calendar_date, each ServiceId may appear only once in this table.
            builder.HasKey(b => b.ServiceId);
        }
    }
