/*
 * Fills vehicle position rows of the base class's binary import, with GtfsRealtimeWriter writing
 * each DTO's columns and the feed id.
 */
using System.Threading.Tasks;
using Prireto.Integration.GTFS.DataAccess.Domain;
using Prireto.Integration.GTFS.DataAccess.PostgreSQL.Writers;

namespace Prireto.Integration.GTFS.DataAccess.PostgreSQL.AppCode.Realtime;

public sealed class VehiclePositionDtoSaveContext : DtoSaveContext<VehiclePositionDto>
{
    /// <summary>
    /// The base constructor opens the connection and starts the COPY, so construction can throw.
    /// </summary>
    public VehiclePositionDtoSaveContext(string copySql, string connectionString)
        : base(copySql, connectionString)
    {
    }

    protected override void WriteEntity(VehiclePositionDto dto, long realtimeFeedId)
    {
        GtfsRealtimeWriter.WriteVehiclePosition(Writer, dto, realtimeFeedId);
    }

    protected override Task WriteEntityAsync(VehiclePositionDto dto, long realtimeFeedId)
    {
        return GtfsRealtimeWriter.WriteVehiclePositionAsync(Writer, dto, realtimeFeedId);
    }
}
