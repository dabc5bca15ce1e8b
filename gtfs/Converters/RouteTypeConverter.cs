using System.Globalization;
using Prireto.Integration.GTFS.Entities.Enumerations;

namespace Prireto.Integration.GTFS.Converters;

public static class RouteTypeConverter
{
    /// <summary>
    /// GTFS route type code of a route type name ("Bus", any case) or code text ("3"). Codes are
    /// returned as given. Blank or unknown names give Bus.
    /// </summary>
    public static int From(string? value)
    {
        var text = value?.Trim();
        if (int.TryParse(text, NumberStyles.Integer, CultureInfo.InvariantCulture, out var code))
            return code;

        return Enum.TryParse<RouteType>(text, true, out var type) && Enum.IsDefined(type)
            ? (int)type
            : (int)RouteType.Bus;
    }
}
