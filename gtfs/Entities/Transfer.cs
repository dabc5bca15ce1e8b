/*
 * Holds one transfer row as a from and to pair of stop, route and trip ids, all nullable strings.
 */
using Prireto.Integration.GTFS.Entities.Enumerations;

namespace Prireto.Integration.GTFS.Entities;

/// <summary>
/// GTFS transfers.txt row; MinimumTransferTime in seconds as text.
/// </summary>
public class Transfer : GTFSEntity
{
    public string? FromStopId { get; set; }
    public string? ToStopId { get; set; }
    public string? FromRouteId { get; set; }
    public string? ToRouteId { get; set; }
    public string? FromTripId { get; set; }
    public string? ToTripId { get; set; }
    /// <summary>
    /// Not nullable, so an unset value reads as Recommended, the zero member.
    /// </summary>
    public TransferType TransferType { get; set; }
    public string? MinimumTransferTime { get; set; }
}
