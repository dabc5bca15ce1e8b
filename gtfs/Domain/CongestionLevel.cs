namespace Prireto.Integration.GTFS.Domain;

/// <summary>
/// GTFS-realtime VehiclePosition.CongestionLevel; the name is stored as text.
/// </summary>
public enum CongestionLevel
{
    UnknownCongestionLevel = 0,
    RunningSmoothly = 1,
    StopAndGo = 2,
    Congestion = 3,
    SevereCongestion = 4
}
