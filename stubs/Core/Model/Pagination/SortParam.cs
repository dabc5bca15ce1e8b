// Stand-in for the maker's shared framework (Prireto.Common.Core.Model.Pagination): one sort key.
namespace Prireto.Common.Core.Model.Pagination;

/// <summary>
/// Sorts by a property (name matched ignoring case).
/// </summary>
public class SortParam
{
    public string PropertyName { get; set; } = "";

    public bool Descending { get; set; }
}
