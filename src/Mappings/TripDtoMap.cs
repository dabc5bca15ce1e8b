/*
 * Maps TripDto to the trip table for Entity Framework Core, using Id as the primary key.
 */
using Prireto.Common.DataAccess;
using Prireto.Integration.GTFS.DataAccess.Domain;
using Microsoft.EntityFrameworkCore.Metadata.Builders;

namespace Prireto.Integration.GTFS.DataAccess.PostgreSQL.Mappings;

    public class TripDtoMap : EntityTypeConfiguration<TripDto>
    {
        protected override void BaseConfigure(EntityTypeBuilder<TripDto> builder)
        {
            builder.ToTable("trip");
            // Each trip row is identified by Id alone.
            builder.HasKey(b => b.Id);
        }
    }
