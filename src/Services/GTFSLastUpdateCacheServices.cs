/*
 * Keeps, under one cache key, a list of the latest vehicle position for each vehicle label along
 * with the stop-time updates of that vehicle's trip, read and written through the cache service's
 * MemoryPack calls. Reading returns the stored list in a success response, or an error response if
 * an exception is thrown. Updating loads the list, merges each incoming position by vehicle label,
 * attaches stop-time updates matched on trip id, then writes the whole list back.
 */
using Prireto.Common.Abstractions.Caching;
using Prireto.Common.Core;
using Prireto.Common.DataAccess;
using Prireto.Integration.GTFS.DataAccess.PostgreSQL.Interfaces;
using Prireto.Integration.GTFS.DataAccess.Domain;

namespace Prireto.Integration.GTFS.DataAccess.PostgreSQL.Services
{
    public class GTFSLastUpdateCacheServices : IGTFSLastUpdateCacheServices
    {
        #region Fields, Constructor
        private readonly ICacheService _cacheService;
        /// <summary>
        /// Both the read and the update use this one key, so they always see the same stored list.
        /// </summary>
        private const string GTFSLastUpdate = "GTFSLastUpdate";

        public GTFSLastUpdateCacheServices(ICacheService cacheService)
        {
            _cacheService = cacheService;
        }
        #endregion

        #region Public methods
        public async Task<Response<List<VehicleLastUpdate>>> GetVehicleLastUpdateAsync()
        {
            try
            {
                // When no entry is stored, the result is an empty list rather than null, and it
                // still counts as a successful read.
                var updates = await _cacheService.GetMemoryPackAsync<List<VehicleLastUpdate>>(GTFSLastUpdate) ?? new List<VehicleLastUpdate>();

                return Response<List<VehicleLastUpdate>>.Success(updates, Constants.NORM_SUCCESSFUL_DB_READ_RESULT, nameof(GetVehicleLastUpdateAsync));
            }
            catch (Exception ex)
            {
                return Response<List<VehicleLastUpdate>>.Error($"{nameof(GetVehicleLastUpdateAsync)} Failed to get vehicle last update: {ex.Message}", nameof(GetVehicleLastUpdateAsync));
            }
        }

        public async Task UpdateVehicleLastUpdateAsync(
            List<StopTimeUpdateDto> stopTimeUpdateDtos,
            List<VehiclePositionDto> vehiclePositionDtos)
        {
            var existing = await _cacheService.GetMemoryPackAsync<List<VehicleLastUpdate>>(GTFSLastUpdate)
                           ?? new List<VehicleLastUpdate>();

            // The dictionary holds references to the same objects as the list, so changing an
            // entry here also changes what gets saved. Entries with blank labels stay in the list
            // but can never be matched. Duplicate labels in the cached list would make
            // ToDictionary throw.
            var byVehicle = existing
                .Where(e => !string.IsNullOrWhiteSpace(e.Vehicle.VehicleLabel))
                .ToDictionary(e => e.Vehicle.VehicleLabel, e => e);

            // Groups the incoming updates by trip and drops those with blank trip ids. For
            // example, updates for trips A, A and B become A with two updates and B with one.
            var updatesByTrip = stopTimeUpdateDtos
                .Where(u => !string.IsNullOrWhiteSpace(u.TripId))
                .GroupBy(u => u.TripId)
                .ToDictionary(g => g.Key, g => g.ToList());

            foreach (var vehiclePositionDto in vehiclePositionDtos)
            {
                if (string.IsNullOrWhiteSpace(vehiclePositionDto.VehicleLabel))
                    continue;

                // A new label is added to both collections: the list is what gets saved, and the
                // dictionary entry lets a repeat of the label later in the same batch update this
                // entry instead of creating a second one.
                if (!byVehicle.TryGetValue(vehiclePositionDto.VehicleLabel, out var entity))
                {
                    entity = new VehicleLastUpdate
                    {
                        Vehicle = vehiclePositionDto,
                        Updates = new List<StopTimeUpdateDto>()
                    };

                    byVehicle[vehiclePositionDto.VehicleLabel] = entity;
                    existing.Add(entity);
                }
                else
                {
                    // Only the position is replaced here, so the previous updates stay until a
                    // matching trip supplies new ones.
                    entity.Vehicle = vehiclePositionDto;
                }

                if (!string.IsNullOrWhiteSpace(vehiclePositionDto.TripId))
                {
                    // Updates are replaced only when the trip has at least one. Otherwise the old
                    // updates remain, even if the vehicle is now on a different trip.
                    if (updatesByTrip.TryGetValue(vehiclePositionDto.TripId, out var updates) && updates.Any())
                    {
                        entity.Updates = updates;
                    }
                }
            }

            // The full list is written back, including vehicles that did not appear in this batch.
            await _cacheService.SetMemoryPackAsync(GTFSLastUpdate, existing);
        }
        #endregion
    }
}
