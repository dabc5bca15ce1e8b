/*
 * Trims stored realtime GTFS data by calling the gtfs.cleanup_realtime_all procedure with the
 * realtime feed limit from the service settings. The synchronous and asynchronous entry points do
 * the same work: they open a system data context from the write context factory, build the
 * procedure-call script and run it. Settings are fetched from the provider once, in the
 * constructor.
 */
using Prireto.Common.DataAccess.Domain;
using Prireto.Common.DataAccess.Enums;
using Prireto.Integration.GTFS.DataAccess.Interfaces;
using Prireto.Integration.GTFS.DataAccess.PostgreSQL.AppCode;
using Prireto.Integration.GTFS.DataAccess.PostgreSQL.Interfaces;
using Prireto.Integration.GTFS.Domain;
using Prireto.Integration.GTFS.Interfaces;
using Microsoft.Extensions.Logging;


namespace Prireto.Integration.GTFS.DataAccess.PostgreSQL.Services;

public class GtfsDataCleanupServices : GTFSDataWriteServiceBase, IGTFSDataCleanupServices
{
    private readonly ILogger<GtfsDataCleanupServices> _logger;
    private readonly GTFSServicesSettings _servicesSettings;

    public GtfsDataCleanupServices(IGtfsDataWriteContextFactory dataWriteContextFactory,
        IGTFSServicesSettingsProvider servicesSettingsProvider,
        ILoggerFactory loggerFactory) : base(dataWriteContextFactory, loggerFactory)
    {
        _logger = loggerFactory.CreateLogger<GtfsDataCleanupServices>();
        _servicesSettings = servicesSettingsProvider.Get();
    }

    public void CleanupRealtime()
    {
        using var systemDataContext = DataWriteContextFactory.CreateSystemDataContext();

        systemDataContext.RunDatabaseScript(GetCleanupRealtimeProcedureScriptFile(), false);
    }

    /// <summary>
    /// The script itself runs synchronously and only the disposal of the context is awaited; the
    /// result is true whenever no exception is thrown.
    /// </summary>
    public async Task<bool> CleanupRealtimeAsync()
    {
        await using var systemDataContext = DataWriteContextFactory.CreateSystemDataContext();

        systemDataContext.RunDatabaseScript(GetCleanupRealtimeProcedureScriptFile(), false);
        return true;
    }

    private DatabaseScriptFile GetCleanupRealtimeProcedureScriptFile()
    {

        // A limit of 5 produces the script "Call gtfs.cleanup_realtime_all(5)". The value is
        // written into the SQL text rather than bound as a parameter.
        _logger.LogDebug("Cleanup realtime data with limit [{limit}] latest data.", _servicesSettings.RealtimeFeedLimit);

        return new DatabaseScriptFile
        {
            Content = $"Call gtfs.cleanup_realtime_all({_servicesSettings.RealtimeFeedLimit})",
            ContentType = DatabaseObjectType.Procedure
        };
    }
}
