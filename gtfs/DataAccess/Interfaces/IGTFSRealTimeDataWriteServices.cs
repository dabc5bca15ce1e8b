using Prireto.Common.Core;
using Prireto.Integration.GTFS.DataAccess.Domain;
using Prireto.Integration.GTFS.Domain;

namespace Prireto.Integration.GTFS.DataAccess.Interfaces;

/// <summary>
/// Stores realtime feeds.
/// </summary>
public interface IGTFSRealTimeDataWriteServices
{
    /// <summary>Stores the vehicle positions and trip updates of one fetch as a new realtime feed.</summary>
    Task<Response<bool>> SaveRealTimeDataAsync(GtfsRealTimeDataContainer realTimeDataContainer);

    /// <summary>Replaces the stored alerts and their entity selectors.</summary>
    Task<Response<bool>> SaveAlertDataAsync(AlertFeed alertFeed);
}
