/*
 * Maps FeedInfoDto to the feed_info table, keyed by Id, with PostgreSQL identity options set for
 * that key.
 */
using Prireto.Common.DataAccess;
using Prireto.Integration.GTFS.DataAccess.Domain;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;

namespace Prireto.Integration.GTFS.DataAccess.PostgreSQL.Mappings;

    public class FeedInfoDtoMap : EntityTypeConfiguration<FeedInfoDto>
    {
        protected override void BaseConfigure(EntityTypeBuilder<FeedInfoDto> builder)
        {
            builder.ToTable("feed_info");
            builder.HasKey(b => b.Id);
            // HasIdentityOptions comes from the Npgsql provider, and its first argument is the
            // identity sequence's start value, here 1.
            builder.Property(b => b.Id)
                .HasIdentityOptions(1);
        }
    }
