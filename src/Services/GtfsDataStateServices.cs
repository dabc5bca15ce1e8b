/*
 * Reports the realtime feed status of each requested vehicle. One read context queries the latest
 * vehicle position rows for each label in turn. Each vehicle gets two entries, one for vehicle
 * positions and one for trip updates, each marked "OK" or "NOK" and carrying the position
 * timestamp as its last update.
 */
using Prireto.Common.Core.Extensions;
using Prireto.Integration.GTFS.DataAccess.Interfaces;
using Prireto.Integration.GTFS.DataAccess.PostgreSQL.AppCode;
using Prireto.Integration.GTFS.DataAccess.PostgreSQL.Interfaces;
using Prireto.Integration.GTFS.Domain.API;
using Prireto.Integration.GTFS.Domain;
using Microsoft.Extensions.Logging;

namespace Prireto.Integration.GTFS.DataAccess.PostgreSQL.Services;

public class GtfsDataStateServices : GTFSDataReadServicesBase, IGtfsDataStateServices
{
    #region Fields, Constructor
    private readonly ILogger<GtfsDataStateServices> _logger;

    public GtfsDataStateServices(IGTFSDataReadContextFactory dataReadContextFactory, ILoggerFactory loggerFactory)
        : base(dataReadContextFactory, loggerFactory)
    {
        _logger = loggerFactory.CreateLogger<GtfsDataStateServices>();
    }

    #endregion

    #region Public methods

#pragma warning disable MAIN001
    /// <summary>
    /// Results come back in the same order as the input labels, with one query per label run in
    /// sequence. An empty list still creates a context but returns an empty result.
    /// </summary>
    public async Task<IList<GtfsRtState>> LoadGtfsRtStateAsync(IList<string> vehicleIds)
    {
        await using GTFSDataReadContext repo = DataReadContextFactory.Create();

        List<GtfsRtState> result = new List<GtfsRtState>(vehicleIds.Count);

        foreach (string vehicleLabel in vehicleIds)
        {
            List<GtfsRtStateData> states = new List<GtfsRtStateData>();

            // VP-state
            var vpRows = await repo.LoadVehiclePositionsAsync(null, vehicleLabel, null);
            // Only the first returned row is used to judge the vehicle.
            var vehiclePosition = vpRows.FirstOrDefault();

            if (vehiclePosition != null)
            {
                // A trip counts as active only when the row has a non-empty trip id and its active
                // flag is set. For example, trip "T1" with IsActive false gives NOK.
                bool tripActiveOk = !string.IsNullOrEmpty(vehiclePosition.TripId) && vehiclePosition.IsActive;

                // The vehicle-position entry is OK whenever any row exists, however old its
                // timestamp is.
                states.Add(BuildGtfsRtStateData(MTGtfsRtStateDataType.VP, isActive: true, vehiclePosition.Timestamp));
                states.Add(BuildGtfsRtStateData(MTGtfsRtStateDataType.TripUpdate, tripActiveOk, vehiclePosition.Timestamp));
            }
            else
            {
                // A vehicle with no rows gets NOK for both entries and no last-update time.
                states.Add(BuildGtfsRtStateData(MTGtfsRtStateDataType.VP, isActive: null, lastUpdate: null));
                states.Add(BuildGtfsRtStateData(MTGtfsRtStateDataType.TripUpdate, isActive: null, lastUpdate: null));
            }

            GtfsRtState gtfsRtState = new GtfsRtState
            {
                VehicleId = vehicleLabel,
                States = states
            };

            result.Add(gtfsRtState);
        }

        return result;
    }
#pragma warning restore MAIN001

    #endregion

    #region Private methods

    private static GtfsRtStateData BuildGtfsRtStateData(
        MTGtfsRtStateDataType type,
        bool? isActive,
        DateTime? lastUpdate)
    {
        // The data name is the enum member name converted to snake case. Both a null and a false
        // isActive map to "NOK".
        return new GtfsRtStateData
        {
            Data = type.ToString().ToSnakeCase(),
            Status = isActive.HasValue && isActive.Value ? "OK" : "NOK",
            LastUpdate = lastUpdate,
        };
    }

    #endregion
}
