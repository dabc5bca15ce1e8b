// Stand-in for the maker's shared framework (Prireto.Common.DataAccess.Base): fixed connection string.
using Prireto.Common.DataAccess.Interfaces;

namespace Prireto.Common.DataAccess.Base;

/// <summary>
/// Hands out the connection string it was created with.
/// </summary>
public class ConnectionStringProvider(string connectionString) : IConnectionStringProvider
{
    public string GetConnectionString() => connectionString;
}
