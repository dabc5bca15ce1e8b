// Stand-in for the GTFS-realtime bindings (TransitRealtime): trip modifications of a realtime feed.
namespace TransitRealtime;

/// <summary>
/// Trip modifications as kept by the realtime state store; the library reads none of its fields.
/// </summary>
public class TripModifications
{
}
