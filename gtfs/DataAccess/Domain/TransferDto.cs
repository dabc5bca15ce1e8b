namespace Prireto.Integration.GTFS.DataAccess.Domain;

/// <summary>
/// Row of gtfs.transfer; TransferType holds the enum name, blank route/trip ids match any.
/// </summary>
public class TransferDto
{
    /// <summary>Run before the COPY: a new import replaces all rows.</summary>
    public const string BeforeInsertSql = "DELETE FROM gtfs.transfer;";

    /// <summary>Nothing to run after the COPY.</summary>
    public const string AfterInsertSql = "";

    public string FromStopId { get; set; } = "";
    public string ToStopId { get; set; } = "";
    public long FromStopPk { get; set; }
    public long ToStopPk { get; set; }
    public string? FromRouteId { get; set; }
    public string? ToRouteId { get; set; }
    public string? FromTripId { get; set; }
    public string? ToTripId { get; set; }
    public string? TransferType { get; set; }
    public int? MinimumTransferTime { get; set; }
}
