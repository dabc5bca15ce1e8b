using Prireto.Common.DataAccess.Domain;

namespace Prireto.Integration.GTFS.Utils;

public static class GeoUtils
{
    /// <summary>
    /// Decodes a Google encoded polyline (precision 1e5) into coordinates; Sequence is the point
    /// index. Null or empty gives no points; a truncated value throws FormatException.
    /// </summary>
    public static IReadOnlyList<MTGeoCoordinate> DecodePolyline(string? encodedPolyline)
    {
        var points = new List<MTGeoCoordinate>();
        if (string.IsNullOrEmpty(encodedPolyline))
            return points;

        int index = 0, latitude = 0, longitude = 0;
        while (index < encodedPolyline.Length)
        {
            latitude += ReadValue(encodedPolyline, ref index);
            longitude += ReadValue(encodedPolyline, ref index);
            points.Add(new MTGeoCoordinate
            {
                Sequence = points.Count,
                Latitude = latitude / 1e5,
                Longitude = longitude / 1e5
            });
        }

        return points;
    }

    /// <summary>
    /// Reads one zigzag-encoded value made of 5-bit chunks offset by 63.
    /// </summary>
    private static int ReadValue(string encoded, ref int index)
    {
        int result = 0, shift = 0, chunk;
        do
        {
            if (index >= encoded.Length)
                throw new FormatException("Truncated encoded polyline.");
            chunk = encoded[index++] - 63;
            result |= (chunk & 0x1f) << shift;
            shift += 5;
        } while (chunk >= 0x20);

        return (result & 1) != 0 ? ~(result >> 1) : result >> 1;
    }
}
