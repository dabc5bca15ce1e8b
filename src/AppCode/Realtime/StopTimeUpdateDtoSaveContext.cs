/*
 * Streams stop time updates into a COPY; the base starts each row, and this class has
 * GtfsRealtimeWriter fill it with the update and feed id.
 */
using System.Threading.Tasks;
using Prireto.Integration.GTFS.DataAccess.Domain;
using Prireto.Integration.GTFS.DataAccess.PostgreSQL.Writers;
using Npgsql;

namespace Prireto.Integration.GTFS.DataAccess.PostgreSQL.AppCode.Realtime;

public sealed class StopTimeUpdateDtoSaveContext : DtoSaveContext<StopTimeUpdateDto>
{
    public StopTimeUpdateDtoSaveContext(string copySql, string connectionString)
        : base(copySql, connectionString)
    {
    }

    /// <summary>
    /// Runs between StartRow and Count++, so a throw here leaves the row uncounted.
    /// </summary>
    protected override void WriteEntity(StopTimeUpdateDto dto, long realtimeFeedId)
    {
        GtfsRealtimeWriter.WriteStopTimeUpdate(Writer, dto, realtimeFeedId);
    }

    protected override Task WriteEntityAsync(StopTimeUpdateDto dto, long realtimeFeedId)
    {
        return GtfsRealtimeWriter.WriteStopTimeUpdateAsync(Writer, dto, realtimeFeedId);
    }
}
