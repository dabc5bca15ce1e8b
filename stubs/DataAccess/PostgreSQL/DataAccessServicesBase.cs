// Stand-in for the maker's shared framework (Prireto.Common.DataAccess.PostgreSQL): base of the data-access services.
using Microsoft.Extensions.Logging;

namespace Prireto.Common.DataAccess.PostgreSQL;

/// <summary>
/// Common base of the read and write services; the services create their own loggers.
/// </summary>
public abstract class DataAccessServicesBase
{
    protected DataAccessServicesBase(ILoggerFactory loggerFactory)
    {
        ArgumentNullException.ThrowIfNull(loggerFactory);
    }
}
