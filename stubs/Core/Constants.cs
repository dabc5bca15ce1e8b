// Stand-in for the maker's shared framework (Prireto.Common.Core): shared result messages.
namespace Prireto.Common.Core;

/// <summary>
/// Messages carried by successful responses.
/// </summary>
public static class Constants
{
    public const string NORM_SUCCESSFUL_DB_READ_RESULT = "Data read successfully.";

    public const string NORM_SUCCESSFUL_DB_INSERT_UPDATE_RESULT = "Data saved successfully.";
}
