/*
 * Maps StopDto to the stop table for Entity Framework Core with Id as the primary key.
 */
using Prireto.Common.DataAccess;
using Prireto.Integration.GTFS.DataAccess.Domain;
using Microsoft.EntityFrameworkCore.Metadata.Builders;

namespace Prireto.Integration.GTFS.DataAccess.PostgreSQL.Mappings;

    public class StopDtoMap : EntityTypeConfiguration<StopDto>
    {
        protected override void BaseConfigure(EntityTypeBuilder<StopDto> builder)
        {
            builder.ToTable("stop");
            // Stops are tracked by this single Id key.
            builder.HasKey(b => b.Id);
        }
    }
