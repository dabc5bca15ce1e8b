/*
 * Sets up the static GTFS write service. The context factory and logger factory go to the base
 * class, and the operator settings and a typed logger are kept for the other members of this
 * partial class.
 */
using Prireto.Common.Core;
using Prireto.Common.Core.Utils;
using Prireto.Common.DataAccess.Database;
using Prireto.Common.DataAccess.Domain;
using Prireto.Common.DataAccess.Enums;
using Prireto.Common.DataAccess.Interfaces;
using Prireto.Integration.GTFS.DataAccess.Interfaces;
using Prireto.Integration.GTFS.Entities;
using Prireto.Integration.GTFS.Entities.Collections;
using Prireto.Integration.GTFS.DataAccess.PostgreSQL.AppCode;
using Prireto.Integration.GTFS.DataAccess.PostgreSQL.Extensions;
using Prireto.Integration.GTFS.DataAccess.PostgreSQL.Interfaces;
using Prireto.Integration.GTFS.Domain;
using Prireto.Integration.GTFS.Interfaces;
using Microsoft.Extensions.Logging;

namespace Prireto.Integration.GTFS.DataAccess.PostgreSQL.Services;

/// <inheritdoc cref="IGTFSStaticDataWriteServices" />
public partial class GTFSStaticDataWriteServices:GTFSDataWriteServiceBase, IGTFSStaticDataWriteServices
{
    private readonly GTFSOperatorSettings _operatorSettings;
    private readonly ILogger<GTFSStaticDataWriteServices> _logger;
    public GTFSStaticDataWriteServices(IGtfsDataWriteContextFactory dataWriteContextFactory, IGTFSOperatorSettingsProvider operatorSettingsProvider, ILoggerFactory loggerFactory) : base(dataWriteContextFactory, loggerFactory)
    {
        // Get is called once here, and BuildRoutes later reads RouteType from the object returned
        // at construction.
        _operatorSettings = operatorSettingsProvider.Get();
        // This logger is specific to this class and carries the debug and error entries of the
        // save methods.
        _logger = loggerFactory.CreateLogger<GTFSStaticDataWriteServices>();
    }
}
