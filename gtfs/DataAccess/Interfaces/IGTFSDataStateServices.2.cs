using Prireto.Integration.GTFS.Domain.API;

namespace Prireto.Integration.GTFS.DataAccess.Interfaces;

/// <summary>
/// Reports the realtime state of vehicles, sync and async.
/// </summary>
public interface IGTFSDataStateServices
{
    /// <summary>One state entry per requested vehicle id.</summary>
    IList<GtfsRtState> LoadGtfsRtState(IList<string> vehicleIds);

    /// <summary>Async form of LoadGtfsRtState.</summary>
    Task<IList<GtfsRtState>> LoadGtfsRtStateAsync(IList<string> vehicleIds);
}
