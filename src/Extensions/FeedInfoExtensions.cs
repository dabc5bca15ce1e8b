/*
 * Turns feed metadata into a FeedInfoDto, passing the publisher name through OrEmpty and parsing
 * the start and end dates with the yyyyMMdd format only when they are present; a null date stays
 * null.
 */
using Prireto.Common.Core.Extensions;
using Prireto.Integration.GTFS.DataAccess.Domain;
using Prireto.Integration.GTFS.Entities;

namespace Prireto.Integration.GTFS.DataAccess.PostgreSQL.Extensions
{
    public static class FeedInfoExtensions
    {        
        public static FeedInfoDto ToFeedInfoDto(this FeedInfo source)
        {
            return new FeedInfoDto
            {
                PublisherName = source.PublisherName.OrEmpty(),
                PublisherUrl = source.PublisherUrl,
                Lang = source.Lang,
                StartDate = source.StartDate?.ToNullableDateOnlyWithFormat("yyyyMMdd"),
                EndDate = source.EndDate?.ToNullableDateOnlyWithFormat("yyyyMMdd"),
                Version = source.Version,
                Tag = source.Tag as string
            };
        }
    }
}
