// Stand-in for the maker's shared framework (Prireto.Common.Core.Extensions): in-memory ordering.
using System.Globalization;

namespace Prireto.Common.Core.Extensions;

public static class EnumerableExtensions
{
    /// <summary>
    /// Items whose key is an integer come first in numeric order ("2" before "10"), then the others
    /// in ordinal key order.
    /// </summary>
    public static IList<T> OrderByNumberFirst<T>(this IEnumerable<T> source, Func<T, string> keySelector) =>
        source
            .Select(item =>
            {
                var key = keySelector(item);
                long? number = long.TryParse(key, NumberStyles.Integer, CultureInfo.InvariantCulture, out var n) ? n : null;
                return (item, key, number);
            })
            .OrderBy(x => x.number is null)
            .ThenBy(x => x.number)
            .ThenBy(x => x.key, StringComparer.Ordinal)
            .Select(x => x.item)
            .ToList();
}
