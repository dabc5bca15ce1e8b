// Stand-in for the maker's shared framework (Prireto.Common.Core.Extensions): enum codes to members.
namespace Prireto.Common.Core.Extensions;

/// <summary>
/// Maps an integer code to the enum member with that value; an undefined or missing code gives
/// the default member.
/// </summary>
public static class EnumExtensions
{
    public static string ToStringEnum<TEnum>(this int value, TEnum defaultValue) where TEnum : struct, Enum =>
        ((int?)value).ToEnum(defaultValue).ToString()!;

    public static string ToStringEnum<TEnum>(this int? value, TEnum defaultValue) where TEnum : struct, Enum =>
        value.ToEnum(defaultValue).ToString()!;

    public static TEnum? ToEnum<TEnum>(this int? value, TEnum defaultValue) where TEnum : struct, Enum
    {
        if (value is null)
            return defaultValue;

        var member = (TEnum)Enum.ToObject(typeof(TEnum), value.Value);
        return Enum.IsDefined(member) ? member : defaultValue;
    }
}
