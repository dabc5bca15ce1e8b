using System.Globalization;
using Prireto.Integration.GTFS.Entities.Enumerations;

namespace Prireto.Integration.GTFS.Converters;

public static class RouteTypeConverter
{
    /// <summary>
    /// GTFS route type code of a route type name ("Bus", any case) or code text ("3"). Extended
    /// codes map to their basic type ("700" gives 3, "900" gives 0); other codes are returned as
    /// given. Blank or unknown names give Bus.
    /// </summary>
    public static int From(string? value)
    {
        var text = value?.Trim();
        if (int.TryParse(text, NumberStyles.Integer, CultureInfo.InvariantCulture, out var code))
            return FromExtended(code);

        return Enum.TryParse<RouteType>(text, true, out var type) && Enum.IsDefined(type)
            ? (int)type
            : (int)RouteType.Bus;
    }

    private static int FromExtended(int code) => code switch
    {
        >= 100 and < 200 => (int)RouteType.Rail,
        >= 200 and < 300 => (int)RouteType.Bus,
        405 => (int)RouteType.Monorail,
        >= 400 and < 500 => (int)RouteType.Subway,
        >= 700 and < 800 => (int)RouteType.Bus,
        >= 800 and < 900 => (int)RouteType.Trolleybus,
        >= 900 and < 1000 => (int)RouteType.Tram,
        >= 1000 and < 1100 or >= 1200 and < 1300 => (int)RouteType.Ferry,
        >= 1300 and < 1400 => (int)RouteType.AerialLift,
        >= 1400 and < 1500 => (int)RouteType.Funicular,
        _ => code
    };
}
