namespace Prireto.Integration.GTFS.Entities.Enumerations;

/// <summary>
/// GTFS transfers.txt transfer_type; the name is stored as text.
/// </summary>
public enum TransferType
{
    Recommended = 0,
    Timed = 1,
    MinimumTime = 2,
    NotPossible = 3
}
