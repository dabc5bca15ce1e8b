using Sylvan.Data.Csv;

namespace Prireto.Integration.GTFS.Extensions;

public static class CsvDataReaderExtensions
{
    /// <summary>
    /// Ordinal of an optional column, matched ignoring case; -1 when the header lacks it.
    /// </summary>
    public static int GetOptionalOrdinal(this CsvDataReader reader, string name)
    {
        for (var i = 0; i < reader.FieldCount; i++)
        {
            if (string.Equals(reader.GetName(i), name, StringComparison.OrdinalIgnoreCase))
                return i;
        }

        return -1;
    }
}
