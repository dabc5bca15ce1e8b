// Stand-in for the maker's shared framework (Prireto.Common.Core.Model.Pagination): filters and sorts as expression trees.
using System.ComponentModel;
using System.Linq.Expressions;
using System.Reflection;

namespace Prireto.Common.Core.Model.Pagination;

/// <summary>
/// Builds Where and OrderBy/ThenBy expressions by property name, so a LINQ provider such as EF
/// Core translates them. A filter or sort on an unknown property is skipped.
/// </summary>
public static class QueryableFilterExtensions
{
    public static IQueryable<T> ApplyFilters<T>(this IQueryable<T> source, IList<FilterParam> filters)
    {
        if (filters is null)
            return source;

        foreach (var filter in filters)
        {
            var parameter = Expression.Parameter(typeof(T), "x");
            if (FindProperty(typeof(T), filter.PropertyName) is not { } property)
                continue;

            var member = Expression.Property(parameter, property);
            var body = BuildComparison(member, filter.Operator, ParseValue(filter.Value, property.PropertyType));
            source = source.Where(Expression.Lambda<Func<T, bool>>(body, parameter));
        }

        return source;
    }

    public static IQueryable<T> ApplySorting<T>(this IQueryable<T> source, IList<SortParam> sorts)
    {
        if (sorts is null)
            return source;

        var first = true;
        foreach (var sort in sorts)
        {
            if (FindProperty(typeof(T), sort.PropertyName) is not { } property)
                continue;

            var parameter = Expression.Parameter(typeof(T), "x");
            var keySelector = Expression.Lambda(Expression.Property(parameter, property), parameter);
            var method = (first ? "OrderBy" : "ThenBy") + (sort.Descending ? "Descending" : "");
            source = source.Provider.CreateQuery<T>(Expression.Call(typeof(Queryable), method,
                [typeof(T), property.PropertyType], source.Expression, Expression.Quote(keySelector)));
            first = false;
        }

        return source;
    }

    private static PropertyInfo? FindProperty(Type type, string name) =>
        type.GetProperty(name ?? "", BindingFlags.Public | BindingFlags.Instance | BindingFlags.IgnoreCase);

    /// <summary>
    /// The text converted to the property's type (enums by name); null stays null.
    /// </summary>
    private static ConstantExpression ParseValue(string? text, Type type)
    {
        var target = Nullable.GetUnderlyingType(type) ?? type;
        object? value = text is null ? null
            : target == typeof(string) ? text
            : target.IsEnum ? Enum.Parse(target, text, true)
            : TypeDescriptor.GetConverter(target).ConvertFromInvariantString(text);
        return Expression.Constant(value, type);
    }

    private static Expression BuildComparison(MemberExpression member, string op, ConstantExpression value) =>
        op?.ToLowerInvariant() switch
        {
            "eq" => Expression.Equal(member, value),
            "neq" => Expression.NotEqual(member, value),
            "gt" => Compare(member, value, ExpressionType.GreaterThan),
            "gte" => Compare(member, value, ExpressionType.GreaterThanOrEqual),
            "lt" => Compare(member, value, ExpressionType.LessThan),
            "lte" => Compare(member, value, ExpressionType.LessThanOrEqual),
            "contains" or "startswith" when member.Type == typeof(string) => Expression.AndAlso(
                Expression.NotEqual(member, Expression.Constant(null, typeof(string))),
                Expression.Call(member, op.Equals("contains", StringComparison.OrdinalIgnoreCase) ? "Contains" : "StartsWith",
                    null, value)),
            _ => throw new NotSupportedException($"Filter operator '{op}' is not supported on {member.Member.Name}.")
        };

    /// <summary>
    /// Strings are ordered through string.Compare, which EF translates to a plain comparison.
    /// </summary>
    private static Expression Compare(MemberExpression member, ConstantExpression value, ExpressionType type)
    {
        if (member.Type != typeof(string))
            return Expression.MakeBinary(type, member, value);

        var compare = Expression.Call(typeof(string).GetMethod(nameof(string.Compare), [typeof(string), typeof(string)])!,
            member, value);
        return Expression.MakeBinary(type, compare, Expression.Constant(0));
    }
}
