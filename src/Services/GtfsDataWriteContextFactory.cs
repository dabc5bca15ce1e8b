/*
 * Creates GTFS write contexts from the base factory's registry, connection string, data source and
 * logger factory, together with the static-data store injected here. Each Create call returns a
 * new context, which the caller must dispose, as the realtime write service does with await using.
 * System data contexts are built the same way but without the store.
 */
using Prireto.Common.DataAccess.Base;
using Prireto.Common.DataAccess.Interfaces;
using Prireto.Common.DataAccess.PostgreSQL;
using Prireto.Integration.GTFS.DataAccess.Interfaces;
using Prireto.Integration.GTFS.DataAccess.PostgreSQL.AppCode;
using Prireto.Integration.GTFS.DataAccess.PostgreSQL.Interfaces;
using Microsoft.Extensions.Logging;

namespace Prireto.Integration.GTFS.DataAccess.PostgreSQL.Services;

public class GtfsDataWriteContextFactory : DataContextFactoryBase<GtfsDataWriteContext>, IGtfsDataWriteContextFactory
{
    #region Fields, Constructor

    /// <summary>
    /// The same store instance is passed to every write context this factory creates.
    /// </summary>
    private readonly IGtfsStaticStore _gtfsStaticStore;

    public GtfsDataWriteContextFactory(
        IConnectionStringProvider connectionStringProvider,
        IDataContextRegistry dataContextRegistry,
        IGtfsStaticStore gtfsStaticStore,
        ILoggerFactory loggerFactory)
        : base(connectionStringProvider, dataContextRegistry, loggerFactory)
    {
        _gtfsStaticStore = gtfsStaticStore;
    }

    #endregion

    #region Public methods
    public override GtfsDataWriteContext Create(string callerMemberName = "")
    {
        // The caller name passes through unchanged and defaults to an empty string.
        return new GtfsDataWriteContext(DataContextRegistry, ConnectionString, DataSource, _gtfsStaticStore, LoggerFactory, callerMemberName);
    }

    public override ISystemDataContext CreateSystemDataContext(string callerMemberName = "")
    {
        return new SystemDataContext(DataContextRegistry, ConnectionString, DataSource, LoggerFactory, callerMemberName);
    }
    #endregion
}
