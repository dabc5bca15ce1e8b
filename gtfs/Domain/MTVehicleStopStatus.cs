namespace Prireto.Integration.GTFS.Domain;

/// <summary>
/// GTFS-realtime VehicleStopStatus; names are compared with stored text ignoring case.
/// </summary>
public enum MTVehicleStopStatus
{
    INCOMING_AT = 0,
    STOPPED_AT = 1,
    IN_TRANSIT_TO = 2
}
