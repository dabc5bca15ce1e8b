/*
 * Runs the post-import database work for the gtfs schema, which is one stored procedure call
 * followed by refreshes of five materialized views. Both public entry points open a system data
 * context from the factory. Each passes that context, with the concurrency flag, to one shared
 * builder that assembles the script list and hands it to RunDatabaseScripts.
 */
using Prireto.Common.Core;
using Prireto.Common.DataAccess.Domain;
using Prireto.Common.DataAccess.Enums;
using Prireto.Common.DataAccess.Interfaces;
using Prireto.Integration.GTFS.DataAccess.Extensions;
using Prireto.Integration.GTFS.DataAccess.Interfaces;
using Prireto.Integration.GTFS.DataAccess.PostgreSQL.AppCode;
using Prireto.Integration.GTFS.DataAccess.PostgreSQL.Interfaces;
using Prireto.Integration.GTFS.Utils;
using Microsoft.Extensions.Logging;
using Npgsql;

namespace Prireto.Integration.GTFS.DataAccess.PostgreSQL.Services;

public partial class GTFSStaticDataWriteServices:GTFSDataWriteServiceBase, IGTFSStaticDataWriteServices
{
    /// <inheritdoc />
    public void RunInitialScripts(bool isConcurrent = true)
    {
        using var systemRepo = DataWriteContextFactory.CreateSystemDataContext();
        DoRunInitialScripts(systemRepo, isConcurrent);
    }
    
    /// <inheritdoc />
    public async Task RunInitialScriptsAsync(bool isConcurrent = true)
    {
        // Only the disposal of the context is asynchronous. DoRunInitialScripts is synchronous, so
        // the scripts run on the calling thread during this call.
        await using var systemRepo = DataWriteContextFactory.CreateSystemDataContext();
        DoRunInitialScripts(systemRepo, isConcurrent);
    }

    private static void DoRunInitialScripts(ISystemDataContext systemRepo, bool isConcurrent = true)
    {
        // The list order is the order given to RunDatabaseScripts, with the procedure first. With
        // isConcurrent true, every view except shape_info is refreshed with CONCURRENTLY, which in
        // PostgreSQL keeps the view readable but needs a unique index on it and cannot run on an
        // unpopulated view. With false the keyword is dropped and the refresh takes an exclusive
        // lock.
        var databaseScripts = new List<DatabaseScriptFile>()
        {
            new()
            {
                Content = $"CALL gtfs.update_route_shortcut()",
                ContentType = DatabaseObjectType.Procedure,
                Name = "Update Route Shortcut"
            },
            new()
            {
                Content = $"REFRESH MATERIALIZED VIEW {(isConcurrent ? "CONCURRENTLY" : "")} gtfs.trip_info",
                ContentType = DatabaseObjectType.MaterializedView,
                Name = "Update Trip Info"
            },
            new()
            {
                Content = $"REFRESH MATERIALIZED VIEW {(isConcurrent ? "CONCURRENTLY" : "")} gtfs.stop_info",
                ContentType = DatabaseObjectType.MaterializedView,
                Name = "Update Stop Info"
            },
            new()
            {
                Content = $"REFRESH MATERIALIZED VIEW {(isConcurrent ? "CONCURRENTLY" : "")} gtfs.nearest_stop_summary",
                ContentType = DatabaseObjectType.MaterializedView,
                Name = "Update Nearest Stop Summary"
            },
            new()
            {
                Content = $"REFRESH MATERIALIZED VIEW {(isConcurrent ? "CONCURRENTLY" : "")} gtfs.trip_stop_map",
                ContentType = DatabaseObjectType.MaterializedView,
                Name = "Update Trip Stop Map"
            },
            new()
            {
                Content = $"REFRESH MATERIALIZED VIEW gtfs.shape_info",
                ContentType = DatabaseObjectType.MaterializedView,
                Name = "Update Shape Info"
            }
        };
        
        systemRepo.RunDatabaseScripts(databaseScripts);
    }
}
