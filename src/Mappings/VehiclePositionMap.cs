/*
 * Maps VehiclePositionDto to the vehicle_position table, identifying each stored position by Id.
 */
using Prireto.Common.DataAccess;
using Prireto.Integration.GTFS.DataAccess.Domain;
using Microsoft.EntityFrameworkCore.Metadata.Builders;

namespace Prireto.Integration.GTFS.DataAccess.PostgreSQL.Mappings;

    public class VehiclePositionMap : EntityTypeConfiguration<VehiclePositionDto>
    {
        protected override void BaseConfigure(EntityTypeBuilder<VehiclePositionDto> builder)
        {
            builder.ToTable("vehicle_position");
            // Id alone must be unique across vehicle_position rows.
            builder.HasKey(b => b.Id);
        }
    }
