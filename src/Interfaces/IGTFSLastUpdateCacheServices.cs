/*
 * Contract for a cache of per-vehicle last-update records: read all of them, or refresh them from
 * a batch of stop time updates and vehicle positions.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using Prireto.Common.Core;
using Prireto.Integration.GTFS.DataAccess.Domain;

namespace Prireto.Integration.GTFS.DataAccess.PostgreSQL.Interfaces;

public interface IGTFSLastUpdateCacheServices
{
    Task<Response<List<VehicleLastUpdate>>> GetVehicleLastUpdateAsync();

    Task UpdateVehicleLastUpdateAsync(List<StopTimeUpdateDto> stopTimeUpdateDtos,
        List<VehiclePositionDto> vehiclePositionDtos);
}
