/*
 * Maps TripUpdateDto to the trip_update table, keyed by TripUpdatePk instead of an Id property.
 */
using Prireto.Common.DataAccess;
using Prireto.Integration.GTFS.DataAccess.Domain;
using Microsoft.EntityFrameworkCore.Metadata.Builders;

namespace Prireto.Integration.GTFS.DataAccess.PostgreSQL.Mappings;

    public class TripUpdateDtoMap : EntityTypeConfiguration<TripUpdateDto>
    {
        protected override void BaseConfigure(EntityTypeBuilder<TripUpdateDto> builder)
        {
            builder.ToTable("trip_update");
            // Entity Framework tracks trip updates by TripUpdatePk alone.
            builder.HasKey(b => b.TripUpdatePk);
        }
    }
