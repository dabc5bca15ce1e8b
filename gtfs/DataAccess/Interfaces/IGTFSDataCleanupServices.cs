namespace Prireto.Integration.GTFS.DataAccess.Interfaces;

/// <summary>
/// Removes old realtime data.
/// </summary>
public interface IGTFSDataCleanupServices
{
    /// <summary>Deletes all but the configured number of latest realtime feeds.</summary>
    void CleanupRealtime();

    /// <summary>Async form of CleanupRealtime; true when done.</summary>
    Task<bool> CleanupRealtimeAsync();
}
