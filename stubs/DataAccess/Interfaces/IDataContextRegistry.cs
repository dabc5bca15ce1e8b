// Stand-in for the maker's shared framework (Prireto.Common.DataAccess.Interfaces): registry handed to data contexts.
namespace Prireto.Common.DataAccess.Interfaces;

/// <summary>
/// Passed to every data context; this library calls none of its members.
/// </summary>
public interface IDataContextRegistry
{
}
