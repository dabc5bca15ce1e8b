/*
 * Maps StopTimeUpdateDto to the stop_time_update table with a single Id primary key.
 */
using Prireto.Common.DataAccess;
using Prireto.Integration.GTFS.DataAccess.Domain;
using Microsoft.EntityFrameworkCore.Metadata.Builders;

namespace Prireto.Integration.GTFS.DataAccess.PostgreSQL.Mappings;

    public class StopTimeUpdateDtoMap : EntityTypeConfiguration<StopTimeUpdateDto>
    {
        protected override void BaseConfigure(EntityTypeBuilder<StopTimeUpdateDto> builder)
        {
            builder.ToTable("stop_time_update");
            // Rows are keyed by their own Id, not by trip and sequence as in stop_time.
            builder.HasKey(b => b.Id);
        }
    }
