namespace Prireto.Integration.GTFS.Entities;

/// <summary>
/// Base of the GTFS static entities; Tag carries caller data (the feed info tag).
/// </summary>
public abstract class GTFSEntity
{
    public object? Tag { get; set; }
}
