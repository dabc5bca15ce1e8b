// Stand-in for the maker's shared framework (Prireto.Common.Core.Utils): enum conversions.
namespace Prireto.Common.Core.Utils;

public static class TypeConverter
{
    /// <summary>
    /// The member with that value, or defaultValue when none has it.
    /// </summary>
    public static T GetEnumFromInteger<T>(int value, T defaultValue) where T : struct, Enum
    {
        var member = (T)Enum.ToObject(typeof(T), value);
        return Enum.IsDefined(member) ? member : defaultValue;
    }

    /// <summary>
    /// The member with that name, ignoring case; throws when there is none.
    /// </summary>
    public static T StringToEnum<T>(string value) where T : struct, Enum => Enum.Parse<T>(value, true);
}
