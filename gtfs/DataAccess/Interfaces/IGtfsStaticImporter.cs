using System.IO.Compression;
using Prireto.Common.Core;

namespace Prireto.Integration.GTFS.DataAccess.Interfaces;

/// <summary>
/// Imports a static GTFS zip, file by file, into the gtfs tables.
/// </summary>
public interface IGtfsStaticImporter
{
    /// <summary>Imports every file of the zip in dependency order; errors become an error response.</summary>
    Task<Response<bool>> ImportAsync(Stream stream, IDictionary<string, string> rules, string? feedInfoTag = default, bool useNdov = false, CancellationToken cancellationToken = default);

    /// <summary>Imports agency.txt (mandatory).</summary>
    Task ImportAgenciesAsync(ZipArchive archive, CancellationToken cancellationToken = default);

    /// <summary>Imports routes.txt (mandatory).</summary>
    Task ImportRoutesAsync(ZipArchive archive, IDictionary<string, string> rules, bool useNdov = false, CancellationToken cancellationToken = default);

    /// <summary>Imports trips.txt (mandatory).</summary>
    Task ImportTripsAsync(ZipArchive archive, IDictionary<string, string> rules, CancellationToken cancellationToken = default);

    /// <summary>Imports stop_times.txt (mandatory) and the trip endpoints.</summary>
    Task ImportStopTimesAsync(ZipArchive archive, CancellationToken cancellationToken = default);

    /// <summary>Imports feed_info.txt (optional) with the given tag.</summary>
    Task ImportFeedInfoAsync(ZipArchive archive, string? feedInfoTag, CancellationToken cancellationToken = default);

    /// <summary>Imports stops.txt (mandatory).</summary>
    Task ImportStopsAsync(ZipArchive archive, IDictionary<string, string> rules, bool useNdov = false, CancellationToken cancellationToken = default);

    /// <summary>Imports shapes.txt (mandatory).</summary>
    Task ImportShapesAsync(ZipArchive archive, CancellationToken cancellationToken = default);

    /// <summary>Imports calendar.txt (optional).</summary>
    Task ImportCalendarsAsync(ZipArchive archive, CancellationToken cancellationToken = default);

    /// <summary>Imports calendar_dates.txt (optional).</summary>
    Task ImportCalendarDatesAsync(ZipArchive archive, CancellationToken cancellationToken = default);

    /// <summary>Imports transfers.txt (optional).</summary>
    Task ImportTransfersAsync(ZipArchive archive, CancellationToken cancellationToken = default);
}
