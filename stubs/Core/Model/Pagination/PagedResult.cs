// Stand-in for the maker's shared framework (Prireto.Common.Core.Model.Pagination): one page of results.
namespace Prireto.Common.Core.Model.Pagination;

/// <summary>
/// The items of one page; TotalCount counts every row that matched the filters.
/// </summary>
public class PagedResult<T>
{
    public IList<T> Items { get; set; } = new List<T>();

    public int TotalCount { get; set; }

    public int PageNumber { get; set; }

    public int PageSize { get; set; }
}
