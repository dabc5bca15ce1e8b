/*
 * Keeps a read context factory for subclasses and exposes its readable connection string, handing
 * the logger factory to the shared base class.
 */
using Prireto.Common.DataAccess.PostgreSQL;
using Prireto.Integration.GTFS.DataAccess.PostgreSQL.Interfaces;
using Microsoft.Extensions.Logging;

namespace Prireto.Integration.GTFS.DataAccess.PostgreSQL.AppCode
{
    public class GTFSDataReadServicesBase : DataAccessServicesBase
    {
        public GTFSDataReadServicesBase(IGTFSDataReadContextFactory dataReadContextFactory, ILoggerFactory loggerFactory) : base(loggerFactory)
        {
            DataReadContextFactory = dataReadContextFactory;
        }

        protected IGTFSDataReadContextFactory DataReadContextFactory { get; }

        /// <summary>
        /// Fetched from the factory on every access; the string is never cached here.
        /// </summary>
        protected string ReadableConnectionString => DataReadContextFactory.GetReadableConnectionString();
    }
}
