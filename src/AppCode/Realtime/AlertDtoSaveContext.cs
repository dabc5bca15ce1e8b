/*
 * Supplies alert columns for each COPY row the base class starts and counts; GtfsRealtimeWriter
 * writes the alert fields plus the feed id.
 */
using System.Threading.Tasks;
using Prireto.Integration.GTFS.DataAccess.Domain;
using Prireto.Integration.GTFS.DataAccess.PostgreSQL.Writers;

namespace Prireto.Integration.GTFS.DataAccess.PostgreSQL.AppCode.Realtime;

public sealed class AlertDtoSaveContext : DtoSaveContext<AlertDto>
{
    /// <summary>
    /// copySql must list its columns in the order WriteAlert emits them.
    /// </summary>
    public AlertDtoSaveContext(string copySql, string connectionString)
        : base(copySql, connectionString)
    {
    }

    protected override void WriteEntity(AlertDto dto, long realtimeFeedId)
    {
        GtfsRealtimeWriter.WriteAlert(Writer, dto, realtimeFeedId);
    }

    protected override Task WriteEntityAsync(AlertDto dto, long realtimeFeedId)
    {
        return GtfsRealtimeWriter.WriteAlertAsync(Writer, dto, realtimeFeedId);
    }
}
