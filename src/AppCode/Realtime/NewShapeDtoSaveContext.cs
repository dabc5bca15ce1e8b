/*
 * Writes new shape rows into the binary COPY owned by the base class, and GtfsRealtimeWriter
 * supplies each row's column values.
 */
using System.Threading.Tasks;
using Prireto.Integration.GTFS.DataAccess.Domain;
using Prireto.Integration.GTFS.DataAccess.PostgreSQL.Writers;

namespace Prireto.Integration.GTFS.DataAccess.PostgreSQL.AppCode.Realtime;

public sealed class NewShapeDtoSaveContext : DtoSaveContext<NewShapeDto>
{
    /// <summary>
    /// The COPY statement's column list has to match the values WriteNewShape writes, in count and
    /// order.
    /// </summary>
    public NewShapeDtoSaveContext(string copySql, string connectionString)
        : base(copySql, connectionString)
    {
    }

    protected override void WriteEntity(NewShapeDto dto, long realtimeFeedId)
    {
        GtfsRealtimeWriter.WriteNewShape(Writer, dto, realtimeFeedId);
    }

    protected override Task WriteEntityAsync(NewShapeDto dto, long realtimeFeedId)
    {
        return GtfsRealtimeWriter.WriteNewShapeAsync(Writer, dto, realtimeFeedId);
    }
}
