namespace Prireto.Integration.GTFS.Domain;

/// <summary>
/// The updates of one trip: Original has no ModifiedTrip, Modified has one; either may be null.
/// </summary>
public class MTTripUpdateGroup
{
    public string TripId { get; set; } = string.Empty;
    public MTTripUpdate? Original { get; set; }
    public MTTripUpdate? Modified { get; set; }
}
