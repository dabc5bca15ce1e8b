/*
 * Maps ShapeDto to the shape table with a composite key of Id and Sequence.
 */
using Prireto.Common.DataAccess;
using Prireto.Integration.GTFS.DataAccess.Domain;
using Microsoft.EntityFrameworkCore.Metadata.Builders;

namespace Prireto.Integration.GTFS.DataAccess.PostgreSQL.Mappings;

    public class ShapeDtoMap : EntityTypeConfiguration<ShapeDto>
    {
        protected override void BaseConfigure(EntityTypeBuilder<ShapeDto> builder)
        {
            builder.ToTable("shape");
            // Each shape point is one row per Id and Sequence pair, so a repeated pair conflicts.
            builder.HasKey(b => new { b.Id, b.Sequence });
        }
    }
