// Stand-in for the maker's shared framework (Prireto.Common.DataAccess.Interfaces): source of the connection string.
namespace Prireto.Common.DataAccess.Interfaces;

public interface IConnectionStringProvider
{
    string GetConnectionString();
}
