namespace Prireto.Integration.GTFS.Entities.Collections;

/// <summary>
/// A plain list of GTFS entities, for callers that hand entities to the static write services.
/// </summary>
public class EntityCollection<T> : List<T>, IUniqueEntityCollection<T>
{
}

/// <summary>
/// A plain list of stop times.
/// </summary>
public class StopTimeCollection : List<StopTime>, IStopTimeCollection
{
}

/// <summary>
/// A plain list of transfers.
/// </summary>
public class TransferCollection : List<Transfer>, ITransferCollection
{
}
