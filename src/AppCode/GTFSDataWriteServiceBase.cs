/*
 * Base class for GTFS write services; it passes the logger factory to DataAccessServicesBase and
 * keeps the write-context factory.
 */
using Prireto.Common.DataAccess.PostgreSQL;
using Microsoft.Extensions.Logging;
using Prireto.Integration.GTFS.DataAccess.PostgreSQL.Interfaces;

namespace Prireto.Integration.GTFS.DataAccess.PostgreSQL.AppCode;

public class GTFSDataWriteServiceBase : DataAccessServicesBase
{
    public GTFSDataWriteServiceBase(IGtfsDataWriteContextFactory dataWriteContextFactory,
        ILoggerFactory loggerFactory) : base(loggerFactory)
    {
        DataWriteContextFactory = dataWriteContextFactory;
    }

    /// <summary>
    /// Set once in the constructor; ReadableConnectionString calls through it on each access.
    /// </summary>
    protected IGtfsDataWriteContextFactory DataWriteContextFactory { get; }

    /// <summary>
    /// The factory's connection string in readable form.
    /// </summary>
    protected string? ReadableConnectionString => DataWriteContextFactory.GetReadableConnectionString();
}
