namespace Prireto.Integration.GTFS.Domain;

/// <summary>
/// GTFS-realtime TripDescriptor.ScheduleRelationship; the name is stored as text.
/// </summary>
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
