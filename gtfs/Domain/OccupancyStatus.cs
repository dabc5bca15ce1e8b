namespace Prireto.Integration.GTFS.Domain;

/// <summary>
/// GTFS-realtime VehiclePosition.OccupancyStatus; the name is stored as text.
/// </summary>
public enum OccupancyStatus
{
    Empty = 0,
    ManySeatsAvailable = 1,
    FewSeatsAvailable = 2,
    StandingRoomOnly = 3,
    CrushedStandingRoomOnly = 4,
    Full = 5,
    NotAcceptingPassengers = 6,
    NoDataAvailable = 7,
    NotBoardable = 8
}
