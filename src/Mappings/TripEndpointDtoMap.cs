/*
 * Maps TripEndpointDto to the trip_endpoint table with Id as the primary key.
 */
using Prireto.Common.DataAccess;
using Prireto.Integration.GTFS.DataAccess.Domain;
using Microsoft.EntityFrameworkCore.Metadata.Builders;

namespace Prireto.Integration.GTFS.DataAccess.PostgreSQL.Mappings;

    public class TripEndpointDtoMap : EntityTypeConfiguration<TripEndpointDto>
    {
        protected override void BaseConfigure(EntityTypeBuilder<TripEndpointDto> builder)
        {
            builder.ToTable("trip_endpoint");
            // Id alone must be unique across trip_endpoint rows.
            builder.HasKey(b => b.Id);
        }
    }
