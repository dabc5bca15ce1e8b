// Stand-in for the maker's shared framework (Prireto.Common.DataAccess.PostgreSQL.Extensions): command parameter values.
namespace Prireto.Common.DataAccess.PostgreSQL.Extensions;

public static class DbValueExtensions
{
    /// <summary>
    /// DBNull for null or empty text, otherwise the text.
    /// </summary>
    public static object ToDbValue(this string? value) => string.IsNullOrEmpty(value) ? DBNull.Value : value;
}
