/*
 * Builds realtime test data for the static test feed: a container of vehicle positions and trip
 * updates, and a separate alert feed. Every header and item gets the timestamp the caller passes
 * in. The private helpers Position, Update and StopTime fill the per-item fields, and trips start
 * on TestFeed.Today so they match the same service day as the static feed.
 */
using Prireto.Integration.GTFS.DataAccess.Domain;
using Prireto.Integration.GTFS.Domain;
using ScheduleRelationship = TransitRealtime.TripDescriptor.Types.ScheduleRelationship;

namespace Prireto.Integration.GTFS.DataAccess.PostgreSQL.Tests;

/// <summary>
/// A realtime snapshot on the test feed: V1 on T1 between S1 and S2, V2 at S1 on T3, V3 on the
/// cancelled trip T2; trip updates with stop time updates for T1 and T3; alerts on route R1 and
/// stop S2.
/// </summary>
public static class TestSnapshot
{
    /// <summary>
    /// Read again on each access, so it follows the clock rather than TestFeed's fixed start time.
    /// </summary>
    public static long UnixNow => DateTimeOffset.UtcNow.ToUnixTimeSeconds();

    /// <summary>
    /// latitudeShift is added to every vehicle latitude and leaves longitudes alone. For example, a
    /// shift of 0.001 moves V1 from 52.3760 to 52.3770, so two snapshots can differ only in
    /// position.
    /// </summary>
    public static GtfsRealTimeDataContainer Build(long timestamp, double latitudeShift = 0)
    {
        // Read once here for Position, while Update reads TestFeed.Today itself. Both give the
        // same value because it is a static readonly field.
        var today = TestFeed.Today;
        // Trip updates point to vehicles by label: TU1 to V1, TU3 to V2 and TU2 to V3, matching
        // the positions' Label values.
        return new GtfsRealTimeDataContainer
        {
            VehiclePositionFeed = new VehiclePositionFeed
            {
                Header = new MTFeedHeader { Timestamp = timestamp },
                Items =
                [
                    Position(1, "V1", "T1", "R1", "S2", 2, MTVehicleStopStatus.IN_TRANSIT_TO, 52.3760 + latitudeShift, 4.8970, timestamp, today),
                    Position(2, "V2", "T3", "R2", "S1", 1, MTVehicleStopStatus.STOPPED_AT, 52.3781 + latitudeShift, 4.9001, timestamp, today),
                    Position(3, "V3", "T2", "R1", "S1", 1, MTVehicleStopStatus.STOPPED_AT, 52.3781 + latitudeShift, 4.9001, timestamp, today),
                ]
            },
            TripUpdateFeed = new TripUpdateFeed
            {
                Header = new MTFeedHeader { Timestamp = timestamp },
                Items =
                [
                    Update("TU1", "V1", "T1", "R1", ScheduleRelationship.Scheduled, timestamp,
                        StopTime("TU1", "T1", "S2", 2, 60), StopTime("TU1", "T1", "S3", 3, 120)),
                    Update("TU3", "V2", "T3", "R2", ScheduleRelationship.Scheduled, timestamp,
                        StopTime("TU3", "T3", "S1", 1, 30)),
                    Update("TU2", "V3", "T2", "R1", ScheduleRelationship.Canceled, timestamp),
                ]
            }
        };
    }

    /// <summary>
    /// Uses the caller's timestamp, independent of Build, so alerts can be stored with or without a
    /// snapshot.
    /// </summary>
    public static AlertFeed Alerts(long timestamp) => new()
    {
        Header = new MTFeedHeader { Timestamp = timestamp },
        Items =
        [
            new MTAlert
            {
                // AL1's period runs one hour either side of the timestamp; a timestamp of 1000000
                // gives 996400 to 1003600. AL2 sets only Start, with End left unset.
                Id = "AL1", Cause = Cause.Construction, Effect = Effect.Detour, Active = true,
                ActivePeriods = new MTTimeRange { Start = timestamp - 3600, End = timestamp + 3600 },
                HeaderText = "Works", DescriptionText = "Route 1 diverted",
                InformedEntities = [new MTEntitySelector { AlertId = "AL1", RouteId = "R1" }, new MTEntitySelector { AlertId = "AL1", StopId = "S2" }]
            },
            new MTAlert
            {
                Id = "AL2", Cause = Cause.Strike, Effect = Effect.NoService, Active = true,
                ActivePeriods = new MTTimeRange { Start = timestamp - 3600 },
                HeaderText = "Strike", DescriptionText = "No service at Oost",
                InformedEntities = [new MTEntitySelector { AlertId = "AL2", StopId = "S4", AgencyId = "A1" }]
            }
        ]
    };

    /// <summary>
    /// Bearing 90, speed 10 and version "1" are the same for every vehicle.
    /// </summary>
    static MTVehiclePosition Position(long id, string label, string tripId, string routeId, string stopId, int sequence,
        MTVehicleStopStatus status, double latitude, double longitude, long timestamp, DateOnly today) => new()
    {
        VehicleId = id, Label = label, TripId = tripId, TripRouteId = routeId, StopId = stopId,
        CurrentStopSequence = sequence, CurrentStatus = status, Latitude = latitude, Longitude = longitude,
        Bearing = 90, Speed = 10, Timestamp = timestamp, TripStartDate = today, Active = true, Version = "1"
    };

    /// <summary>
    /// stopTimes may be empty, as for the cancelled TU2.
    /// </summary>
    static MTTripUpdate Update(string id, string label, string tripId, string routeId, ScheduleRelationship relationship,
        long timestamp, params MTStopTimeUpdate[] stopTimes) => new()
    {
        Id = id, VehicleLabel = label, TripId = tripId, TripRouteId = routeId, ScheduleRelationship = relationship,
        Timestamp = timestamp, TripStartDate = TestFeed.Today, Active = true, Version = "1", StopTimeUpdates = stopTimes
    };

    /// <summary>
    /// One delay in seconds serves both arrival and departure. The schedule relationship here is
    /// the string "Scheduled", not the enum used on trips.
    /// </summary>
    static MTStopTimeUpdate StopTime(string updateId, string tripId, string stopId, int sequence, int delay) => new()
    {
        TripUpdateId = updateId, TripId = tripId, StopId = stopId, StopSequence = sequence,
        Arrival = new MTStopTimeEvent { Delay = delay }, Departure = new MTStopTimeEvent { Delay = delay },
        ScheduleRelationship = "Scheduled"
    };
}
