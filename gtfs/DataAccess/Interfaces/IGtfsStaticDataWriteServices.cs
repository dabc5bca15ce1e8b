using Prireto.Common.Core;
using Prireto.Integration.GTFS.Entities;
using Prireto.Integration.GTFS.Entities.Collections;

namespace Prireto.Integration.GTFS.DataAccess.Interfaces;

/// <summary>
/// Stores parsed static GTFS entities; each save replaces the table's rows.
/// </summary>
public interface IGtfsStaticDataWriteServices
{
    Task<Response<bool>> SaveAgenciesAsync(IUniqueEntityCollection<Agency> agencies);

    Task<Response<bool>> SaveCalendarsAsync(IEntityCollection<Calendar> calendars);

    Task<Response<bool>> SaveCalendarDatesAsync(IEntityCollection<CalendarDate> calendarDates);

    /// <summary>Inserts or updates the single feed info row; null is an error.</summary>
    Task<Response<bool>> SaveFeedInfoAsync(FeedInfo? feedInfo);

    /// <summary>Stores the routes of the operator's route type; rules normalize names.</summary>
    Task<Response<bool>> SaveRoutesAsync(IUniqueEntityCollection<Route> routes, IDictionary<string, string> rules);

    Task<Response<bool>> SaveShapesAsync(IEntityCollection<Shape> shapes);

    Task<Response<bool>> SaveStopsAsync(IUniqueEntityCollection<Stop> stops, IDictionary<string, string> rules);

    Task<Response<bool>> SaveStopTimesAsync(IStopTimeCollection stopTimes);

    Task<Response<bool>> SaveTransfersAsync(ITransferCollection transfers);

    Task<Response<bool>> SaveTripsAsync(IUniqueEntityCollection<Trip> trips, IDictionary<string, string> rules);

    /// <summary>Updates route shortcuts and refreshes the materialized views.</summary>
    Task RunInitialScriptsAsync(bool isConcurrent = true);
}
