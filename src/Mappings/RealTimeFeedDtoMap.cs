/*
 * Maps RealTimeFeedDto to the realtime_feed table with an identity Id key. The raw trip update and
 * vehicle position properties are kept out of the database.
 */
using Prireto.Common.DataAccess;
using Prireto.Integration.GTFS.DataAccess.Domain;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;

namespace Prireto.Integration.GTFS.DataAccess.PostgreSQL.Mappings;

    public class RealTimeFeedDtoMap : EntityTypeConfiguration<RealTimeFeedDto>
    {
        protected override void BaseConfigure(EntityTypeBuilder<RealTimeFeedDto> builder)
        {
            builder.ToTable("realtime_feed");
            builder.HasKey(b => b.Id);
            // The Npgsql identity sequence for Id starts at 100.
            builder.Property(b => b.Id)
                .HasIdentityOptions(100);
            // Ignored properties get no column, so values set on them are lost when an entity is
            // saved and reloaded.
            builder.Ignore(x => x.RawTripUpdates);
            builder.Ignore(x => x.RawVehiclePositions);
        }
    }
