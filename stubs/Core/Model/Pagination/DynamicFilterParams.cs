// Stand-in for the maker's shared framework (Prireto.Common.Core.Model.Pagination): filters, sorts and page of a query.
namespace Prireto.Common.Core.Model.Pagination;

public class DynamicFilterParams
{
    public IList<FilterParam> Filters { get; set; } = new List<FilterParam>();

    public IList<SortParam> Sorts { get; set; } = new List<SortParam>();

    public PaginationParams Pagination { get; set; } = new();
}
