namespace Prireto.Integration.GTFS.Extensions;

public static class Extensions
{
    /// <summary>
    /// Parses the decimal digits at [start, start + length) of value: ("08:15:00", 3, 2) gives 15.
    /// A non-digit throws FormatException.
    /// </summary>
    public static int FastParse(string value, int start, int length)
    {
        var result = 0;
        foreach (var c in value.AsSpan(start, length))
        {
            if (c is < '0' or > '9')
                throw new FormatException($"Invalid digit '{c}' in \"{value}\".");
            result = result * 10 + (c - '0');
        }

        return result;
    }
}
