/*
 * Adapts the base COPY context to entity selector rows, handing each DTO and its feed id to
 * GtfsRealtimeWriter after the base has started the row.
 */
using System.Threading.Tasks;
using Prireto.Integration.GTFS.DataAccess.Domain;
using Prireto.Integration.GTFS.DataAccess.PostgreSQL.Writers;

namespace Prireto.Integration.GTFS.DataAccess.PostgreSQL.AppCode.Realtime;

public sealed class EntitySelectorDtoSaveContext : DtoSaveContext<EntitySelectorDto>
{
    public EntitySelectorDtoSaveContext(string copySql, string connectionString)
        : base(copySql, connectionString)
    {
    }

    protected override void WriteEntity(EntitySelectorDto dto, long realtimeFeedId)
    {
        GtfsRealtimeWriter.WriteEntitySelector(Writer, dto, realtimeFeedId);
    }

    /// <summary>
    /// The writer's task is returned unawaited; WriteAsync awaits it before counting the row.
    /// </summary>
    protected override Task WriteEntityAsync(EntitySelectorDto dto, long realtimeFeedId)
    {
        return GtfsRealtimeWriter.WriteEntitySelectorAsync(Writer, dto, realtimeFeedId);
    }
}
