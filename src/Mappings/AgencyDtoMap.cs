/*
 * Maps AgencyDto to the agency table for Entity Framework Core, keyed by its Id property.
 */
using Prireto.Common.DataAccess;
using Prireto.Integration.GTFS.DataAccess.Domain;
using Microsoft.EntityFrameworkCore.Metadata.Builders;

namespace Prireto.Integration.GTFS.DataAccess.PostgreSQL.Mappings;

    public class AgencyDtoMap : EntityTypeConfiguration<AgencyDto>
    {
        protected override void BaseConfigure(EntityTypeBuilder<AgencyDto> builder)
        {
            builder.ToTable("agency");
            // Id must be unique across agency rows, since it identifies each tracked entity.
            builder.HasKey(b => b.Id);
        }
    }
