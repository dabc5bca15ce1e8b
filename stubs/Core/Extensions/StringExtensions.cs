// Stand-in for the maker's shared framework (Prireto.Common.Core.Extensions): string conversions and name rules.
using System.Globalization;
using EFCore.NamingConventions.Internal;

namespace Prireto.Common.Core.Extensions;

public static class StringExtensions
{
    private static readonly CultureInfo Invariant = CultureInfo.InvariantCulture;

    private static readonly SnakeCaseNameRewriter SnakeCase = new(Invariant);

    /// <summary>
    /// Applies every rule (key replaced by value, ordinal) to the name, then title-cases the result
    /// when modifyStopName is set.
    /// </summary>
    public static string Normalize(this string value, IDictionary<string, string> rules, bool modifyStopName = false)
    {
        ArgumentNullException.ThrowIfNull(rules);
        if (string.IsNullOrEmpty(value))
            return value;

        foreach (var (key, replacement) in rules)
        {
            if (!string.IsNullOrEmpty(key))
                value = value.Replace(key, replacement, StringComparison.Ordinal);
        }

        return modifyStopName ? value.ToTitleCase() : value;
    }

    /// <summary>
    /// First letter of each word upper case, the rest lower case: "AMSTERDAM, centraal" gives
    /// "Amsterdam, Centraal".
    /// </summary>
    public static string ToTitleCase(this string value) =>
        string.IsNullOrEmpty(value) ? value : Invariant.TextInfo.ToTitleCase(value.ToLowerInvariant());

    /// <summary>
    /// Same rule as the EF snake-case naming convention: "VehiclePosition" gives "vehicle_position".
    /// </summary>
    public static string ToSnakeCase(this string value) => SnakeCase.RewriteName(value);

    public static string OrEmpty(this string? value) => value ?? "";

    public static int ToInteger(this string? value, int defaultValue = 0) => value.ToNullableInteger() ?? defaultValue;

    public static int? ToNullableInteger(this string? value) =>
        int.TryParse(value, NumberStyles.Integer, Invariant, out var result) ? result : null;

    public static long ToLong(this string? value) => value.ToNullableLong() ?? 0;

    /// <summary>
    /// Null when blank or not a number; a decimal text is rounded ("12.6" gives 13).
    /// </summary>
    public static long? ToNullableLong(this string? value)
    {
        if (long.TryParse(value, NumberStyles.Integer, Invariant, out var result))
            return result;

        return double.TryParse(value, NumberStyles.Float, Invariant, out var number) && Math.Abs(number) < long.MaxValue
            ? (long)Math.Round(number)
            : null;
    }

    public static DateOnly? ToNullableDateOnlyWithFormat(this string? value, string format) =>
        DateOnly.TryParseExact(value, format, Invariant, DateTimeStyles.None, out var date) ? date : null;

    public static string ToCsvString(this IEnumerable<string>? values) => values is null ? "" : string.Join(",", values);
}
