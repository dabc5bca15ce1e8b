// Stand-in for the GTFS-realtime bindings (TransitRealtime): the trip descriptor's schedule relationship.
namespace TransitRealtime;

/// <summary>
/// Identifies a trip; only its schedule relationship values are used here.
/// </summary>
public class TripDescriptor
{
    public static class Types
    {
        public enum ScheduleRelationship
        {
            Scheduled = 0,
            Added = 1,
            Unscheduled = 2,
            Canceled = 3,
            Replacement = 5,
            Duplicated = 6,
            Deleted = 7
        }
    }
}
