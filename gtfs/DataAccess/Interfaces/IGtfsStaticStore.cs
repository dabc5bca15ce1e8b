using System.Collections.Frozen;
using Prireto.Common.Core;
using Prireto.Integration.GTFS.DataAccess.Domain;

namespace Prireto.Integration.GTFS.DataAccess.Interfaces;

/// <summary>
/// In-memory copy of the static timetable as frozen dictionaries, refreshed from the database.
/// </summary>
public interface IGtfsStaticStore
{
    FrozenDictionary<string, AgencyDto> AgenciesById { get; }
    FrozenDictionary<string, RouteDto> RoutesById { get; }
    FrozenDictionary<string, StopDto> StopsById { get; }
    FrozenDictionary<long, StopDto> StopsByPk { get; }
    FrozenDictionary<string, TripDto> TripsById { get; }

    /// <summary>shape_pk of the lowest-sequence point per shape id.</summary>
    FrozenDictionary<string, long> ShapePkById { get; }

    FrozenDictionary<string, TransferDto[]> TransfersByFromStopId { get; }

    /// <summary>Service key per service id (calendar id, else first calendar_date id).</summary>
    FrozenDictionary<string, long> ServicePks { get; }

    FrozenDictionary<string, long> CalendarPks { get; }
    FrozenDictionary<string, CalendarDto> CalendarsByServiceId { get; }
    FrozenDictionary<string, CalendarDateDto[]> CalendarDatesByServiceId { get; }
    FrozenDictionary<string, TimeZoneInfo> TimeZoneInfoByAgencyId { get; }
    FrozenDictionary<long, TripInfo> TripInfoByTripPk { get; }
    FrozenDictionary<string, TripInfo[]> TripInfoByRouteId { get; }
    FrozenDictionary<long, StopInfo[]> StopInfoByTripPk { get; }
    FrozenDictionary<long, ShapePoint[]> ShapesByTripPk { get; }

    /// <summary>Calls per stop key, ordered by departure seconds.</summary>
    FrozenDictionary<long, ScheduledDeparture[]> ScheduledDeparturesByStopPk { get; }

    FrozenDictionary<string, string> StopIdByNdovStopCode { get; }
    FrozenDictionary<string, IList<string>> NdovStopCodesByStopId { get; }
    FrozenDictionary<string, IList<string>> RouteIdsByNdovPlanningNumber { get; }
    FrozenDictionary<string, string> NdovPlanningNumberByRouteId { get; }

    /// <summary>Reloads every table; call only after TryStartRefresh returned true.</summary>
    Task RefreshAsync(IDictionary<string, string> rules, bool useNdov = false);

    /// <summary>Starts a refresh unless one is running; false when one is.</summary>
    bool TryStartRefresh();

    /// <summary>Ends a refresh and releases its waiters.</summary>
    void FinishRefresh();

    /// <summary>Completes when no refresh is running.</summary>
    ValueTask WaitUntilReadyAsync(CancellationToken cancellationToken = default);

    Task UpdateAgenciesAsync();
    Task UpdateRoutesAsync(IDictionary<string, string> rules, bool useNdov = false);
    Task UpdateStopsAsync(IDictionary<string, string> rules, bool useNdov = false);
    Task UpdateTripsAsync(IDictionary<string, string> rules);
    Task UpdateShapesAsync();
    Task UpdateTripEndpointsAsync();
    Task UpdateServicePksAsync();
    Task UpdateCalendarPksAsync();
    Task UpdateCalendarsAsync();
    Task UpdateTransfersAsync();
    Task UpdateNdovStopMappingAsync();
    void BuildTimezoneInfoByAgencyId();
    void BuildTripInfo(IDictionary<string, string> rules);
    Task BuildStopInfoAsync(IDictionary<string, string> rules);
    void BuildScheduledDepartures();

    /// <summary>Route ids of the NDOV line planning number.</summary>
    Task<IList<string>> GetActiveRouteIdsForLineAsync(string linePlanningNumber);

    /// <summary>Whether the service runs on the date: calendar pattern, overridden by calendar dates.</summary>
    bool IsServiceActiveOnDate(string serviceId, DateOnly date);
}
