/*
 * Maps NewShapeDto to the new_shape table, identifying each row by TripId plus Sequence.
 */
using Prireto.Common.DataAccess;
using Prireto.Integration.GTFS.DataAccess.Domain;
using Microsoft.EntityFrameworkCore.Metadata.Builders;

namespace Prireto.Integration.GTFS.DataAccess.PostgreSQL.Mappings;

    public class NewShapeDtoMap : EntityTypeConfiguration<NewShapeDto>
    {
        protected override void BaseConfigure(EntityTypeBuilder<NewShapeDto> builder)
        {
            builder.ToTable("new_shape");
            // Sequence numbers only need to be unique within one TripId; a repeated pair
            // conflicts.
            builder.HasKey(b => new { b.TripId, b.Sequence });
        }
    }
