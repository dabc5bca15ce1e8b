// Stand-in for the maker's shared framework (Prireto.Common.Core.Extensions): typed reads from data records.
using System.Data;
using System.Globalization;

namespace Prireto.Common.Core.Extensions;

/// <summary>
/// Typed column reads by name or ordinal. Nullable reads give null for NULL and for an ordinal
/// below 0 (an absent optional CSV column); the others give the type's default for NULL, and an
/// empty string for text. Values are converted, so text (CSV) and numeric columns of another
/// width both read.
/// </summary>
public static class DataRecordExtensions
{
    private static readonly CultureInfo Invariant = CultureInfo.InvariantCulture;

    private static object? ValueOrNull(IDataRecord record, int ordinal) =>
        ordinal < 0 || record.IsDBNull(ordinal) ? null : record.GetValue(ordinal);

    public static string GetString(this IDataRecord record, string name) =>
        record.GetNullableString(record.GetOrdinal(name)) ?? "";

    public static string? GetNullableString(this IDataRecord record, int ordinal) =>
        ValueOrNull(record, ordinal) is { } value ? Convert.ToString(value, Invariant) : null;

    public static int GetInteger(this IDataRecord record, int ordinal) => record.GetNullableInteger(ordinal) ?? 0;

    public static int GetInteger(this IDataRecord record, string name) => record.GetInteger(record.GetOrdinal(name));

    public static int? GetNullableInteger(this IDataRecord record, int ordinal) =>
        ValueOrNull(record, ordinal) is { } value ? Convert.ToInt32(value, Invariant) : null;

    public static int? GetNullableInteger(this IDataRecord record, string name) =>
        record.GetNullableInteger(record.GetOrdinal(name));

    public static long GetLong(this IDataRecord record, int ordinal) => record.GetNullableLong(ordinal) ?? 0;

    public static long GetLong(this IDataRecord record, string name) => record.GetLong(record.GetOrdinal(name));

    public static long? GetNullableLong(this IDataRecord record, int ordinal) =>
        ValueOrNull(record, ordinal) is { } value ? Convert.ToInt64(value, Invariant) : null;

    public static double GetDouble(this IDataRecord record, string name) =>
        record.GetNullableDouble(record.GetOrdinal(name)) ?? 0;

    public static double? GetNullableDouble(this IDataRecord record, int ordinal) =>
        ValueOrNull(record, ordinal) is { } value ? Convert.ToDouble(value, Invariant) : null;

    public static double? GetNullableDouble(this IDataRecord record, string name) =>
        record.GetNullableDouble(record.GetOrdinal(name));

    public static DateTime GetDateTime(this IDataRecord record, string name) =>
        record.GetNullableDateTime(record.GetOrdinal(name)) ?? default;

    public static DateTime? GetNullableDateTime(this IDataRecord record, int ordinal) =>
        ValueOrNull(record, ordinal) switch
        {
            null => null,
            DateTimeOffset offset => offset.DateTime,
            DateOnly date => date.ToDateTime(TimeOnly.MinValue),
            var value => Convert.ToDateTime(value, Invariant)
        };

    public static DateTime? GetNullableDateTime(this IDataRecord record, string name) =>
        record.GetNullableDateTime(record.GetOrdinal(name));

    public static TimeSpan GetTimeSpan(this IDataRecord record, int ordinal) =>
        record.GetNullableTimeSpan(ordinal) ?? default;

    /// <summary>
    /// Reads time and interval columns, and "hh:mm:ss" text.
    /// </summary>
    public static TimeSpan? GetNullableTimeSpan(this IDataRecord record, int ordinal) =>
        ValueOrNull(record, ordinal) switch
        {
            null => null,
            TimeSpan span => span,
            TimeOnly time => time.ToTimeSpan(),
            var value => TimeSpan.Parse(Convert.ToString(value, Invariant)!, Invariant)
        };

    /// <summary>
    /// Time of day as "HH:mm:ss" (whole days dropped), text as stored, "" for NULL.
    /// </summary>
    public static string GetTimeSpanAsString(this IDataRecord record, string name) =>
        ValueOrNull(record, record.GetOrdinal(name)) switch
        {
            null => "",
            TimeSpan span => span.ToString(@"hh\:mm\:ss", Invariant),
            TimeOnly time => time.ToString("HH:mm:ss", Invariant),
            var value => Convert.ToString(value, Invariant)!
        };

    public static bool GetBoolean(this IDataRecord record, string name) =>
        record.GetBooleanFixed(record.GetOrdinal(name));

    /// <summary>
    /// Reads boolean, numeric (non-zero is true) and text ("t", "true", "y", "yes", "1") columns;
    /// NULL is false.
    /// </summary>
    public static bool GetBooleanFixed(this IDataRecord record, int ordinal) =>
        ValueOrNull(record, ordinal) switch
        {
            null => false,
            bool flag => flag,
            string text => text.Trim().ToLowerInvariant() is "t" or "true" or "y" or "yes" or "1",
            var value => Convert.ToDecimal(value, Invariant) != 0
        };
}
