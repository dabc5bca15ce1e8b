// Stand-in for the maker's shared framework (Prireto.Common.DataAccess.Base): plain context registry.
using Prireto.Common.DataAccess.Interfaces;

namespace Prireto.Common.DataAccess.Base;

/// <summary>
/// Registry to pass to the context factories; it holds nothing.
/// </summary>
public class DataContextRegistry : IDataContextRegistry
{
}
