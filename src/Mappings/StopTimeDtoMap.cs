/*
 * Maps StopTimeDto to the stop_time table, identifying each row by TripId and StopSequence.
 */
using Prireto.Common.DataAccess;
using Prireto.Integration.GTFS.DataAccess.Domain;
using Microsoft.EntityFrameworkCore.Metadata.Builders;

namespace Prireto.Integration.GTFS.DataAccess.PostgreSQL.Mappings;

    public class StopTimeDtoMap : EntityTypeConfiguration<StopTimeDto>
    {
        protected override void BaseConfigure(EntityTypeBuilder<StopTimeDto> builder)
        {
            builder.ToTable("stop_time");
            // A trip may have many stop times, but each StopSequence may occur only once per
            // TripId.
            builder.HasKey(b => new { b.TripId, b.StopSequence });
        }
    }
