using TransitRealtime;

namespace Prireto.Integration.GTFS.Extensions;

public static class TranslatedStringExtensions
{
    /// <summary>
    /// Text of the translation without a language (the feed's default), else of the first one;
    /// empty when unset.
    /// </summary>
    public static string FetchValue(this TranslatedString? value) => Pick(value) ?? string.Empty;

    /// <summary>
    /// Same text as FetchValue, but null when unset or empty.
    /// </summary>
    public static string? FetchNullableValue(this TranslatedString? value) =>
        Pick(value) is { Length: > 0 } text ? text : null;

    private static string? Pick(TranslatedString? value) =>
        value is null
            ? null
            : (value.Translation.FirstOrDefault(t => string.IsNullOrEmpty(t.Language))
               ?? value.Translation.FirstOrDefault())?.Text;
}
