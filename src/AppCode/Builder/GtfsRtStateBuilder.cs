/*
 * Builds a per-vehicle report on realtime feed state. For each label it looks up a vehicle
 * position and turns it into two entries: one for the vehicle position and one for the trip
 * update. If a position is found, the vehicle position entry is "OK", and the trip update entry is
 * "OK" only when the position carries a trip id; both carry the position's timestamp. If no
 * position is found, both entries are "NOK" with no timestamp. Results keep the input order, and a
 * repeated label yields a repeated report.
 */
using Prireto.Common.Core.Extensions;
using Prireto.Integration.GTFS.DataAccess.Interfaces;
using Prireto.Integration.GTFS.DataAccess.PostgreSQL.Interfaces;
using Prireto.Integration.GTFS.DataAccess.PostgreSQL.Services;
using Prireto.Integration.GTFS.Domain;
using Prireto.Integration.GTFS.Domain.API;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Prireto.Integration.GTFS.DataAccess.PostgreSQL.AppCode.Builder;

public class GtfsRtStateBuilder
{
    private GTFSDataReadContext _repo;
    private IList<string> _vehicleLabels;
    public GtfsRtStateBuilder(GTFSDataReadContext repo, IList<string> vehicleLabels)
    {
        _repo = repo;
        _vehicleLabels = vehicleLabels;
    }

    public IList<GtfsRtState> Build()
    {
        var gtfsRtStates = new List<GtfsRtState>();

        foreach (var vehicleLabel in _vehicleLabels)
        {
            var stateData = new List<GtfsRtStateData>();

            // Only the first returned position is used; any further matches for the label are
            // ignored.
            var vehiclePosition = _repo.LoadVehiclePositions(null, vehicleLabel, null).FirstOrDefault();

            if (vehiclePosition != null)
            {
                stateData.Add(BuildGtfsRtStateData(MTGtfsRtStateDataType.VehiclePosition, true, vehiclePosition.Timestamp));
                // A null or empty trip id makes the trip update "NOK".
                stateData.Add(BuildGtfsRtStateData(MTGtfsRtStateDataType.TripUpdate, !string.IsNullOrEmpty(vehiclePosition.TripId), vehiclePosition.Timestamp));
            }
            else
            {
                // Passing null for the active flag makes the status "NOK" and leaves LastUpdate
                // null.
                stateData.Add(BuildGtfsRtStateData(MTGtfsRtStateDataType.VehiclePosition, null, null));
                stateData.Add(BuildGtfsRtStateData(MTGtfsRtStateDataType.TripUpdate, null, null));
            }


            var gtfsRtState = new GtfsRtState()
            {
                VehicleId = vehicleLabel,
                States = stateData
            };
            gtfsRtStates.Add(gtfsRtState);

        }


        return gtfsRtStates;
    }

    private static GtfsRtStateData BuildGtfsRtStateData(MTGtfsRtStateDataType type, bool? isActive, DateTime? lastUpdate)
    {
        return new GtfsRtStateData()
        {
            Data = type.ToString().ToSnakeCase(),
            Status = isActive.HasValue && isActive.Value ? "OK" : "NOK",
            LastUpdate = lastUpdate
        };
    }
}
