/*
 * Maps EntitySelectorDto to the entity_selector table with Id as its primary key.
 */
using Prireto.Common.DataAccess;
using Prireto.Integration.GTFS.DataAccess.Domain;
using Microsoft.EntityFrameworkCore.Metadata.Builders;

namespace Prireto.Integration.GTFS.DataAccess.PostgreSQL.Mappings;

    public class EntitySelectorDtoMap : EntityTypeConfiguration<EntitySelectorDto>
    {
        protected override void BaseConfigure(EntityTypeBuilder<EntitySelectorDto> builder)
        {
            builder.ToTable("entity_selector");
            // The key is the single Id column; no other property takes part in identity.
            builder.HasKey(b => b.Id);
        }
    }
