namespace Prireto.Integration.GTFS.Entities.Collections;

/// <summary>
/// The transfers of a feed.
/// </summary>
public interface ITransferCollection : IEnumerable<Transfer>
{
}
