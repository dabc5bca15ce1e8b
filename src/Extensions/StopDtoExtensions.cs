/*
 * Converts stops between the stored form, the API form and the realtime feed message, and derives
 * display names from a stop's parent station. ToStop and FromRealtimeStop apply the replacement
 * rules to names. ResolveStopName and GetPlatformName read only normalized names and depend on
 * ParentStop being loaded with the stop.
 */
namespace Prireto.Integration.GTFS.DataAccess.PostgreSQL.Extensions;

using Prireto.Common.Core.Extensions;
using Prireto.Integration.GTFS.DataAccess.Domain;
using Prireto.Integration.GTFS.Domain.API;
using Prireto.Integration.GTFS.Extensions;
using System;
using System.Collections.Generic;
using TransitRealtime;
using Stop = Prireto.Integration.GTFS.Domain.API.Stop;

public static class StopDtoExtensions
{
    public static Stop ToStop(this StopDto dto, IDictionary<string, string> rules, bool modifyStopName = false)
    {
        // The normalized name is preferred over the raw name. Title-casing happens before the
        // rules run, so the rules see title-cased text.
        var name = string.IsNullOrWhiteSpace(dto.NormalizedName) ? dto.Name : dto.NormalizedName;
        var stopName = modifyStopName ? name.ToTitleCase() : name;

        stopName = stopName.Normalize(rules);

        // WheelchairBoarding text that is neither a name nor a number of the realtime enum ends up
        // null. A parsed value is stored as its integer.
        return new Stop
        {
            StopId = dto.Id,
            StopCode = dto.Code,
            StopName = stopName,
            TtsStopName = dto.TtsName,
            OriginalStopName = dto.Name,
            StopDesc = dto.Description,
            StopLat = dto.Latitude,
            StopLon = dto.Longitude,
            ZoneId = dto.Zone,
            StopUrl = dto.Url,
            LocationType = dto.LocationType,
            ParentStation = dto.ParentStation,
            StopTimezone = dto.Timezone,
            WheelchairBoarding = Enum.TryParse<TransitRealtime.Stop.Types.WheelchairBoarding>(dto.WheelchairBoarding, out var wheelchairBoarding) ? (int)wheelchairBoarding : null,
            LevelId = dto.LevelId,
            PlatformCode = dto.PlatformCode
        };
    }

    /// <summary>
    /// Reads a stop from a realtime feed message. Fields whose Has flag is false become null, the
    /// name also gets a normalized copy, and every stop read here is typed as "Stop".
    /// </summary>
    public static StopDto FromRealtimeStop(this TransitRealtime.Stop stop, IDictionary<string, string> rules)
    {
        var code = stop.StopCode.FetchNullableValue();
        var name = stop.StopName.FetchValue();
        var ttsName = stop.TtsStopName.FetchNullableValue();
        var description = stop.StopDesc.FetchNullableValue();
        var url = stop.StopUrl.FetchNullableValue();
        var platformCode = stop.PlatformCode.FetchNullableValue();

        var timezone = stop.HasStopTimezone ? stop.StopTimezone : null;
        var parentStation = stop.HasParentStation ? stop.ParentStation : null;
        var zone = stop.HasZoneId ? stop.ZoneId : null;
        var levelId = stop.HasLevelId ? stop.LevelId : null;
        var wheelchairBoarding = stop.HasWheelchairBoarding ? stop.WheelchairBoarding.ToString() : null;
        return new StopDto
        {
            Id = stop.StopId,
            Code = code,
            Name = name,
            NormalizedName = name.Normalize(rules, true),
            TtsName = ttsName,
            Description = description,
            Latitude = stop.StopLat,
            Longitude = stop.StopLon,
            Zone = zone,
            Url = url,
            LocationType = "Stop",
            ParentStation = parentStation,
            Timezone = timezone,
            WheelchairBoarding = wheelchairBoarding,
            LevelId = levelId,
            PlatformCode = platformCode,
        };
    }

    /// <summary>
    /// Returns the parent's normalized name when the stop has a parent station key and the loaded
    /// parent has a name. Otherwise it returns the stop's own normalized name.
    /// </summary>
    public static string? ResolveStopName(this StopDto dto)
    {
        if (string.IsNullOrWhiteSpace(dto.NormalizedParentStation) ||
            string.IsNullOrWhiteSpace(dto.ParentStop?.NormalizedName))
            return dto.NormalizedName;

        return dto.ParentStop!.NormalizedName;
    }

    /// <summary>
    /// Gives the part of a stop's name that sets it apart from its parent station, or null when
    /// there is none.
    /// </summary>
    public static string? GetPlatformName(this StopDto dto)
    {
        // A stop with no name or no parent key has no platform. When the parent is not loaded or
        // has no name, the whole stop name is returned.
        if (string.IsNullOrWhiteSpace(dto.NormalizedName))
            return null;

        if (string.IsNullOrWhiteSpace(dto.NormalizedParentStation))
            return null;

        if (string.IsNullOrWhiteSpace(dto.ParentStop?.NormalizedName))
            return dto.NormalizedName;

        // Names that are equal once case and everything except letters and digits are dropped,
        // such as "Central Station" and "central-station", mean the stop is the station itself.
        var parentName = Normalize(dto.ParentStop.NormalizedName);
        var stopName = Normalize(dto.NormalizedName);

        if (parentName == stopName)
            return null;

        // Check voor "@"
        var atPattern = dto.ParentStop.NormalizedName + " @";

        // Under parent "Central", the name "Central @ 3" yields "3", and an empty remainder gives
        // null. The prefix test ignores case.
        if (dto.NormalizedName.StartsWith(atPattern, StringComparison.OrdinalIgnoreCase))
        {
            var platform = dto.NormalizedName[atPattern.Length..].Trim();

            return string.IsNullOrWhiteSpace(platform)
                ? null
                : platform;
        }

        // Check voor "-"
        var dashPattern = dto.ParentStop.NormalizedName + " -";
        // The same check with a dash, so "Central - B" yields "B". A name matching neither form is
        // returned whole.
        if (dto.NormalizedName.StartsWith(dashPattern, StringComparison.OrdinalIgnoreCase))
        {
            var platform = dto.NormalizedName[dashPattern.Length..].Trim();

            return string.IsNullOrWhiteSpace(platform)
                ? null
                : platform;
        }

        return dto.NormalizedName;
    }


    /// <summary>
    /// Keeps only letters and digits, lower-cased invariantly, in a buffer the length of the input,
    /// so "St. Anne's 2" becomes "stannes2".
    /// </summary>
    private static string Normalize(string value)
    {
        Span<char> buffer = stackalloc char[value.Length];
        var length = 0;

        foreach (var c in value)
        {
            if (char.IsLetterOrDigit(c))
                buffer[length++] = char.ToLowerInvariant(c);
        }

        return new string(buffer[..length]);
    }
}
