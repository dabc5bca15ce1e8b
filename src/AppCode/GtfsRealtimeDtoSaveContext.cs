using Prireto.Common.DataAccess.PostgreSQL.Interfaces;
using Prireto.Integration.GTFS.DataAccess.Domain;
using Prireto.Integration.GTFS.DataAccess.PostgreSQL.AppCode.Realtime;
using Microsoft.Extensions.Logging;

namespace Prireto.Integration.GTFS.DataAccess.PostgreSQL.AppCode;

/// <summary>
/// Batch summary returned after writing a GTFS-RT snapshot.
/// </summary>
public record GtfsRealtimeSaveResult(
    int VehiclePositionCount,
    int TripUpdateCount,
    int StopTimeUpdateCount,
    int AlertCount,
    int EntitySelectorCount
);

/// <summary>
/// ADO.NET/NpgsqlBinaryImporter wrappers for every concrete GTFS-RT table.
/// </summary>
public sealed class GtfsRealtimeDtoSaveContext : IAsyncDisposable, IDisposable
{
    private readonly ILogger<GtfsRealtimeDtoSaveContext> _logger;

    public VehiclePositionDtoSaveContext VehiclePositions { get; }
    public TripUpdateDtoSaveContext      TripUpdates      { get; }
    public StopTimeUpdateDtoSaveContext  StopTimeUpdates  { get; }
    public NewShapeDtoSaveContext        NewShapes        { get; }
    public AlertDtoSaveContext           Alerts           { get; }
    public EntitySelectorDtoSaveContext  EntitySelectors  { get; }

    private readonly List<IEntitySaveContext> _contexts = new();

    public GtfsRealtimeDtoSaveContext(
        string          connectionString,
        ILoggerFactory  loggerFactory,
        bool            detectDetour = false)
    {
        _logger = loggerFactory.CreateLogger<GtfsRealtimeDtoSaveContext>();

        // Each writer gets the same connection string, and its COPY column list comes from its
        // DTO, so the two stay in step.
        VehiclePositions = new VehiclePositionDtoSaveContext(
            $"COPY gtfs.vehicle_position  ({VehiclePositionDto.GetColumnList()}) FROM STDIN (FORMAT BINARY)",
            connectionString);

        TripUpdates = new TripUpdateDtoSaveContext(
            $"COPY gtfs.trip_update       ({TripUpdateDto.GetColumnList()}) FROM STDIN (FORMAT BINARY)",
            connectionString);

        StopTimeUpdates = new StopTimeUpdateDtoSaveContext(
            $"COPY gtfs.stop_time_update  ({StopTimeUpdateDto.GetColumnList()}) FROM STDIN (FORMAT BINARY)",
            connectionString);

        Alerts = new AlertDtoSaveContext(
            $"COPY gtfs.alert             ({AlertDto.GetColumnList()}) FROM STDIN (FORMAT BINARY)",
            connectionString);

        EntitySelectors = new EntitySelectorDtoSaveContext(
            $"COPY gtfs.entity_selector   ({EntitySelectorDto.GetColumnList()}) FROM STDIN (FORMAT BINARY)",
            connectionString);

        // This list sets the completion order, and only writers in it are completed on disposal.
        _contexts.AddRange([VehiclePositions, TripUpdates, StopTimeUpdates, Alerts, EntitySelectors]);

        // New shapes are only written when detours are detected; the writer puts the feed id last.
        if (detectDetour)
        {
            NewShapes = new NewShapeDtoSaveContext(
                "COPY gtfs.new_shape (trip_id, sequence, latitude, longitude, realtime_feed_id) FROM STDIN (FORMAT BINARY)",
                connectionString);
            _contexts.Add(NewShapes);
        }
    }

    /// <summary>Complete all open bulk-import contexts (synchronous).</summary>
    public void CompleteAll()
    {
        var errors = new List<Exception>();
        foreach (var ctx in _contexts)
        {
            // A failing writer is logged and skipped so the rest still complete; the failures are
            // then thrown together, so callers see that rows were not saved.
            try { ctx.Complete(); }
            catch (Exception ex) { _logger.LogError(ex, "Complete failed for {Ctx}", ctx.GetType().Name); errors.Add(ex); }
        }
        if (errors.Count > 0) throw new AggregateException(errors);
    }

    /// <summary>Complete all open bulk-import contexts (async).</summary>
    public async Task CompleteAllAsync()
    {
        var errors = new List<Exception>();
        foreach (var ctx in _contexts)
        {
            // Writers are awaited one after another, never in parallel, in list order.
            try { await ctx.CompleteAsync(); }
            catch (Exception ex) { _logger.LogError(ex, "Complete failed for {Ctx}", ctx.GetType().Name); errors.Add(ex); }
        }
        if (errors.Count > 0) throw new AggregateException(errors);
    }

    /// <summary>
    /// Counts are read as they stand when this is called, so call it after completion if the totals
    /// should cover every row written.
    /// </summary>
    public GtfsRealtimeSaveResult GetResult() => new(
        VehiclePositionCount: VehiclePositions.Count,
        TripUpdateCount:      TripUpdates.Count,
        StopTimeUpdateCount:  StopTimeUpdates.Count,
        AlertCount:           Alerts.Count,
        EntitySelectorCount:  EntitySelectors.Count);

    /// <summary>
    /// Disposal only completes the writers; a failed writer makes Dispose throw once the rest are
    /// completed.
    /// </summary>
    public void Dispose() => CompleteAll();

    /// <summary>
    /// Async disposal follows the same order and error handling as the synchronous path.
    /// </summary>
    public async ValueTask DisposeAsync() => await CompleteAllAsync();
}
