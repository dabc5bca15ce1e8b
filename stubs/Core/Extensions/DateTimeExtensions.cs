// Stand-in for the maker's shared framework (Prireto.Common.Core.Extensions): date formatting.
using System.Globalization;

namespace Prireto.Common.Core.Extensions;

public static class DateTimeExtensions
{
    /// <summary>
    /// ISO 8601 date and time to the second, without offset: "2024-05-01T13:45:00".
    /// </summary>
    public static string ToISODateTimeString(this DateTime value) =>
        value.ToString("yyyy-MM-dd'T'HH:mm:ss", CultureInfo.InvariantCulture);
}
