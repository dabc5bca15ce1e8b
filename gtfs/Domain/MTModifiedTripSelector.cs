namespace Prireto.Integration.GTFS.Domain;

/// <summary>
/// GTFS-realtime ModifiedTripSelector: the trip modifications a trip update follows.
/// </summary>
public class MTModifiedTripSelector
{
    public string? ModificationsId { get; set; }
    public string? AffectedTripId { get; set; }
}
