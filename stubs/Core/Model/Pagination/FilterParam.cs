// Stand-in for the maker's shared framework (Prireto.Common.Core.Model.Pagination): one query filter.
namespace Prireto.Common.Core.Model.Pagination;

/// <summary>
/// Compares a property (name matched ignoring case) with a value given as text. Operator is one of
/// "eq", "neq", "contains", "startswith", "gt", "gte", "lt", "lte".
/// </summary>
public class FilterParam
{
    public string PropertyName { get; set; } = "";

    public string Operator { get; set; } = "eq";

    public string? Value { get; set; }
}
