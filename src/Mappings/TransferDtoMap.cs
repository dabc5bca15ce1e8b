/*
 * Maps TransferDto to the transfer table with a composite key of FromStopId and ToStopId.
 */
using Prireto.Common.DataAccess;
using Prireto.Integration.GTFS.DataAccess.Domain;
using Microsoft.EntityFrameworkCore.Metadata.Builders;

namespace Prireto.Integration.GTFS.DataAccess.PostgreSQL.Mappings;

    public class TransferDtoMap : EntityTypeConfiguration<TransferDto>
    {
        protected override void BaseConfigure(EntityTypeBuilder<TransferDto> builder)
        {
            builder.ToTable("transfer");
            // Order matters here: a transfer from A to B and one from B to A are distinct rows,
            // but two A-to-B rows conflict.
            builder.HasKey(b => new { b.FromStopId, b.ToStopId });
        }
    }
