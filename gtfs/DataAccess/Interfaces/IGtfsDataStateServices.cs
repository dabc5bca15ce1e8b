using Prireto.Integration.GTFS.Domain.API;

namespace Prireto.Integration.GTFS.DataAccess.Interfaces;

/// <summary>
/// Reports the realtime state of vehicles.
/// </summary>
public interface IGtfsDataStateServices
{
    /// <summary>One state entry per requested vehicle id, in input order.</summary>
    Task<IList<GtfsRtState>> LoadGtfsRtStateAsync(IList<string> vehicleIds);
}
