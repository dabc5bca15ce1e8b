/*
 * Converts a realtime alert to its AlertDto and decides whether an alert is in force for a given
 * vehicle, using the time zone registered for the vehicle's agency. The activity check also hands
 * back the alert's start and end as long time strings in that zone.
 */
using System;
using System.Collections.Frozen;
using Prireto.Common.Core.Utils;
using Prireto.Integration.GTFS.DataAccess.Domain;
using Prireto.Integration.GTFS.Domain;

namespace Prireto.Integration.GTFS.DataAccess.PostgreSQL.Extensions
{
    public static class MTAlertExtensions
    {        
        internal static AlertDto ToAlertDto(this MTAlert source)
        {
            return new AlertDto
            {
                Id = source.Id,
                Start = source.ActivePeriods.Start,
                End = source.ActivePeriods.End,
                Cause = source.Cause.ToString(),
                Effect = source.Effect.ToString(),
                SeverityLevel = source.SeverityLevel.ToString(),
                Url = source.Url,
                HeaderText = source.HeaderText,
                DescriptionText = source.DescriptionText,
                Active = source.Active,
                Version = source.Version
            };
        }
        
        public static bool IsActive(this MTAlert alert, VehiclePosition vehicle, FrozenDictionary<string, TimeZoneInfo> timeZoneInfos, out (string, string) activePeriod)
        {
            // The out period stays (null, null) on every early return, so formatted times are
            // produced only when both bounds exist.
            activePeriod = (null, null);
            
            // A blank agency id, or one with no entry in the time-zone map, makes the alert
            // inactive for this vehicle.
            if (string.IsNullOrWhiteSpace(vehicle.AgencyId))
                return false;
            
            if (!timeZoneInfos.TryGetValue(vehicle.AgencyId, out var timeZone))
                return false;
                
            // A missing start or a missing end bound counts as open-ended and makes the alert
            // active without comparing any times.
            if (alert.ActivePeriods.Start is null)
                return true;

            if (alert.ActivePeriods.End is null)
                return true;
            
            var now = DateTimeHelper.GetCurrentDateTimeOffsetOnTimezone(timeZone);
            // Bounds are Unix seconds shifted into the agency's zone; DateTimeOffset comparison
            // uses the underlying instant, and the range is inclusive at both ends.
            var start = TimeZoneInfo.ConvertTime(DateTimeOffset.FromUnixTimeSeconds(alert.ActivePeriods.Start.Value), timeZone);
            var end = TimeZoneInfo.ConvertTime(DateTimeOffset.FromUnixTimeSeconds(alert.ActivePeriods.End.Value), timeZone);
            activePeriod.Item1 = start.DateTime.ToLongTimeString();
            activePeriod.Item2 = end.DateTime.ToLongTimeString();
            return now >= start && now <= end;
        }
    }
}
