namespace Prireto.Integration.GTFS.Entities.Collections;

/// <summary>
/// The stop times of a feed.
/// </summary>
public interface IStopTimeCollection : IEnumerable<StopTime>
{
}
