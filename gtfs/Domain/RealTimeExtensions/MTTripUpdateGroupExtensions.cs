namespace Prireto.Integration.GTFS.Domain.RealTimeExtensions;

public static class MTTripUpdateGroupExtensions
{
    /// <summary>
    /// One update per trip: the Original's trip identity and vehicle, the Modified's stop time
    /// updates when it has any (else the Original's), and the later timestamp. With only one
    /// side present that side is returned as is.
    /// </summary>
    public static MTTripUpdate Merge(this MTTripUpdateGroup group)
    {
        var original = group.Original;
        var modified = group.Modified;
        if (original is null || modified is null)
            return original ?? modified ?? throw new ArgumentException("The group holds no update.", nameof(group));

        var useModified = modified.StopTimeUpdates.Count > 0;
        return new MTTripUpdate
        {
            Id = original.Id,
            VehicleId = original.VehicleId,
            VehicleLabel = original.VehicleLabel,
            VehicleLicensePlate = original.VehicleLicensePlate,
            TripId = original.TripId,
            TripRouteId = original.TripRouteId,
            TripDirectionId = original.TripDirectionId,
            TripStartDate = original.TripStartDate,
            TripStartTime = original.TripStartTime,
            ScheduleRelationship = original.ScheduleRelationship,
            Timestamp = original.Timestamp > modified.Timestamp || modified.Timestamp is null ? original.Timestamp : modified.Timestamp,
            Active = original.Active,
            Version = original.Version,
            StopTimeUpdates = useModified ? modified.StopTimeUpdates : original.StopTimeUpdates,
            ModifiedTrip = useModified ? modified.ModifiedTrip : null
        };
    }
}
