namespace Prireto.Integration.GTFS.Domain;

/// <summary>
/// Kind of realtime data in a vehicle state; the state name is the member name in snake case.
/// </summary>
public enum MTGtfsRtStateDataType
{
    VP,
    VehiclePosition,
    TripUpdate
}
