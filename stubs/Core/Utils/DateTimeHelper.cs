// Stand-in for the maker's shared framework (Prireto.Common.Core.Utils): current time in a time zone.
namespace Prireto.Common.Core.Utils;

public static class DateTimeHelper
{
    /// <summary>
    /// Now, as the local time of the zone with that zone's offset.
    /// </summary>
    public static DateTimeOffset GetCurrentDateTimeOffsetOnTimezone(TimeZoneInfo timeZone) =>
        TimeZoneInfo.ConvertTime(DateTimeOffset.UtcNow, timeZone);

    /// <summary>
    /// Today 00:00 in the zone, with the zone's offset at that moment.
    /// </summary>
    public static DateTimeOffset GetCurrentDateOnTimezone(TimeZoneInfo timeZone)
    {
        var today = GetCurrentDateTimeOffsetOnTimezone(timeZone).Date;
        return new DateTimeOffset(today, timeZone.GetUtcOffset(today));
    }

    /// <summary>
    /// Whole minutes (truncated) from now until the value; negative when the value is past.
    /// </summary>
    public static int GetCurrentMinuteDifferenceOnTimezone(DateTimeOffset value, TimeZoneInfo timeZone) =>
        (int)(value - GetCurrentDateTimeOffsetOnTimezone(timeZone)).TotalMinutes;
}
