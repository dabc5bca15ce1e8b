/*
 * Maps StopNameMapDto to the stop_name_map table, keyed by an identity Id.
 */
using Prireto.Common.DataAccess;
using Prireto.Integration.GTFS.DataAccess.Domain;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;

namespace Prireto.Integration.GTFS.DataAccess.PostgreSQL.Mappings;

    public class StopNameMapDtoMap : EntityTypeConfiguration<StopNameMapDto>
    {
        protected override void BaseConfigure(EntityTypeBuilder<StopNameMapDto> builder)
        {
            builder.ToTable("stop_name_map");
            builder.HasKey(b => b.Id);
            // Npgsql identity options start this key's sequence at 100, so generated Ids begin at
            // 100.
            builder.Property(b => b.Id)
                .HasIdentityOptions(100);
        }
    }
