namespace Prireto.Integration.GTFS.Entities.Collections;

/// <summary>
/// A collection of GTFS entities with unique ids.
/// </summary>
public interface IUniqueEntityCollection<T> : IEntityCollection<T>
{
}
