// Stand-in for the maker's shared framework (Prireto.Common.Core.Utils): path helpers.
namespace Prireto.Common.Core.Utils;

public static class FileHelper
{
    /// <summary>
    /// Appends "/" unless the path already ends with "/" or "\": "out" gives "out/".
    /// </summary>
    public static string EnsureTrailingDelimiter(string path) =>
        path.EndsWith('/') || path.EndsWith('\\') ? path : path + "/";

    /// <summary>
    /// File name without folder and extension: ".../stop_name_map.csv" gives "stop_name_map".
    /// </summary>
    public static string GetShortFileNameWithoutExtension(string path) => Path.GetFileNameWithoutExtension(path);
}
