/*
 * Turns trip updates into COPY rows by passing each DTO, with the realtime feed id, to
 * GtfsRealtimeWriter on the importer the base class opened.
 */
using System.Threading.Tasks;
using Prireto.Integration.GTFS.DataAccess.Domain;
using Prireto.Integration.GTFS.DataAccess.PostgreSQL.Writers;
using Npgsql;

namespace Prireto.Integration.GTFS.DataAccess.PostgreSQL.AppCode.Realtime;

public sealed class TripUpdateDtoSaveContext : DtoSaveContext<TripUpdateDto>
{
    public TripUpdateDtoSaveContext(string copySql, string connectionString)
        : base(copySql, connectionString)
    {
    }

    /// <summary>
    /// Serves the synchronous Write path; WriteEntityAsync serves WriteAsync on the same importer.
    /// </summary>
    protected override void WriteEntity(TripUpdateDto dto, long realtimeFeedId)
    {
        GtfsRealtimeWriter.WriteTripUpdate(Writer, dto, realtimeFeedId);
    }

    protected override Task WriteEntityAsync(TripUpdateDto dto, long realtimeFeedId)
    {
        return GtfsRealtimeWriter.WriteTripUpdateAsync(Writer, dto, realtimeFeedId);
    }
}
