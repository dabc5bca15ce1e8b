/*
 * Maps AlertDto to the alert table, using AlertPk rather than an Id property as the primary key.
 */
using Prireto.Common.DataAccess;
using Prireto.Integration.GTFS.DataAccess.Domain;
using Microsoft.EntityFrameworkCore.Metadata.Builders;

namespace Prireto.Integration.GTFS.DataAccess.PostgreSQL.Mappings;

    public class AlertDtoMap : EntityTypeConfiguration<AlertDto>
    {
        protected override void BaseConfigure(EntityTypeBuilder<AlertDto> builder)
        {
            builder.ToTable("alert");
            // Entity Framework tracks alerts by AlertPk, so two instances with equal AlertPk count
            // as one entity.
            builder.HasKey(b => b.AlertPk);
        }
    }
