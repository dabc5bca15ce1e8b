/*
 * Creates data contexts tied to the gtfs schema for read access: each context receives the context
 * registry, connection string, data source and logger factory held by the base factory, plus the
 * name of the calling member.
 */
using Prireto.Common.DataAccess.Base;
using Prireto.Common.DataAccess.Interfaces;
using Prireto.Common.DataAccess.PostgreSQL;
using Prireto.Integration.GTFS.DataAccess.PostgreSQL.AppCode;
using Prireto.Integration.GTFS.DataAccess.PostgreSQL.Interfaces;
using Microsoft.Extensions.Logging;

namespace Prireto.Integration.GTFS.DataAccess.PostgreSQL.Services;

/// <summary>
///     factory class to create GTFSDataReadContext classes
/// </summary>
public class GTFSDataReadContextFactory : DataContextFactoryBase<GTFSDataReadContext>, IGTFSDataReadContextFactory
{
    public GTFSDataReadContextFactory(IConnectionStringProvider connectionStringProvider, IDataContextRegistry dataContextRegistry,
        ILoggerFactory loggerFactory) : base(connectionStringProvider, dataContextRegistry, loggerFactory)
    {
    }

    /// <summary>
    /// callerMemberName defaults to an empty string and is passed through unchanged, so callers
    /// that omit it give the context an empty name.
    /// </summary>
    public override GTFSDataReadContext Create(string callerMemberName = "")
    {
        return new GTFSDataReadContext(DataContextRegistry, ConnectionString, DataSource, LoggerFactory, callerMemberName);
    }

    public override ISystemDataContext CreateSystemDataContext(string callerMemberName = "")
    {
        return new SystemDataContext(DataContextRegistry, ConnectionString, DataSource, LoggerFactory, callerMemberName);
    }

    /// <summary>
    /// The fixed schema name; GtfsDataManagementServices.SchemaName returns the same literal.
    /// </summary>
    public override string GetSchemaName()
    {
        return "gtfs";
    }
}
