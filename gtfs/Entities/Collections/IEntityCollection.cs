namespace Prireto.Integration.GTFS.Entities.Collections;

/// <summary>
/// A collection of GTFS entities.
/// </summary>
public interface IEntityCollection<T> : IEnumerable<T>
{
}
