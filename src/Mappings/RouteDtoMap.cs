/*
 * Maps RouteDto to the route table, keyed by Id, and gives one property a custom column name.
 */
using Prireto.Common.DataAccess;
using Prireto.Integration.GTFS.DataAccess.Domain;
using Microsoft.EntityFrameworkCore.Metadata.Builders;

namespace Prireto.Integration.GTFS.DataAccess.PostgreSQL.Mappings;

    public class RouteDtoMap : EntityTypeConfiguration<RouteDto>
    {
        protected override void BaseConfigure(EntityTypeBuilder<RouteDto> builder)
        {
            builder.ToTable("route");
            builder.HasKey(b => b.Id);
            // LinePlanningNumber is stored in ndov_line_planning_number instead of the column name
            // EF Core would derive from the property.
            builder.Property(b => b.LinePlanningNumber)
                .HasColumnName("ndov_line_planning_number");
        }
    }
