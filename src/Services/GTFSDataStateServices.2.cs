/*
 * Offers the realtime state lookup in a synchronous and an asynchronous form. Each form creates
 * its own read context, named after the calling method, and passes it with the vehicle ids to
 * GtfsRtStateBuilder. The context is disposed once the result is built. Only the synchronous form
 * logs the requested ids and the elapsed time. The asynchronous form still builds synchronously
 * and awaits only the disposal.
 */
using System.Diagnostics;
using Microsoft.Extensions.Logging;
using Prireto.Integration.GTFS.DataAccess.Interfaces;
using Prireto.Integration.GTFS.DataAccess.PostgreSQL.Interfaces;
using Prireto.Integration.GTFS.DataAccess.PostgreSQL.AppCode;
using Prireto.Integration.GTFS.Domain.API;
using System.Collections.Generic;
using Prireto.Integration.GTFS.DataAccess.PostgreSQL.AppCode.Builder;
using System.Threading.Tasks;

namespace Prireto.Integration.GTFS.DataAccess.PostgreSQL.Services;

public class GTFSDataStateServices : GTFSDataReadServicesBase, IGTFSDataStateServices
{
    #region private properties

    private readonly ILogger<GTFSDataStateServices> _logger;

    #endregion

    public GTFSDataStateServices(IGTFSDataReadContextFactory dataReadContextFactory, ILoggerFactory loggerFactory)
        : base(dataReadContextFactory, loggerFactory)
    {
        _logger = loggerFactory.CreateLogger<GTFSDataStateServices>();
    }

    #region IGTFSDataStateServices public api

    public IList<GtfsRtState> LoadGtfsRtState(IList<string> vehicleIds)
    {
        var ctx = DataReadContextFactory.Create(nameof(LoadGtfsRtState));
        // The builder reads through ctx, so Build must finish inside this block before the context
        // is disposed, even when it throws.
        using (ctx)
        {
            _logger.LogDebug("LoadGtfsRtState with [{vehicleIds}]", string.Join(", ", vehicleIds));

            var stopWatch = new Stopwatch();
            stopWatch.Start();

            var builder = new GtfsRtStateBuilder(ctx, vehicleIds);
            var res = builder.Build();

            stopWatch.Stop();

            // The measured time covers only building, not context creation.
            _logger.LogDebug("LoadGtfsRtState in [{executionTime}] ms", stopWatch.ElapsedMilliseconds);
            return res;
        }
    }

    public async Task<IList<GtfsRtState>> LoadGtfsRtStateAsync(IList<string> vehicleIds)
    {
        var ctx = DataReadContextFactory.Create(nameof(LoadGtfsRtStateAsync));
        try
        {
            var builder = new GtfsRtStateBuilder(ctx, vehicleIds);
            // Build completes before the finally block disposes the context, so the returned list
            // is already fully loaded.
            return builder.Build();
        }
        finally
        {
            if (ctx != null)
                await ctx.DisposeAsync();
        }
    }

    #endregion
}
