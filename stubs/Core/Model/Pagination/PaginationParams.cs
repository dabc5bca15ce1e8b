// Stand-in for the maker's shared framework (Prireto.Common.Core.Model.Pagination): page selection.
namespace Prireto.Common.Core.Model.Pagination;

/// <summary>
/// One-based page number and page size; Skip is the number of rows before the page.
/// </summary>
public class PaginationParams
{
    public int PageNumber { get; set; } = 1;

    public int PageSize { get; set; } = 50;

    public int Skip => Math.Max(0, (PageNumber - 1) * PageSize);
}
