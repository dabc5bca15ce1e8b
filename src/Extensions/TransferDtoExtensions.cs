/*
 * Tests whether a stored transfer applies to a journey, and whether its type and timing allow it.
 * An empty from or to id acts as a wildcard, and ids are compared exactly, with case. Transfer
 * types are matched by name, ignoring case.
 */
namespace Prireto.Integration.GTFS.DataAccess.PostgreSQL.Extensions;

using Prireto.Integration.GTFS.DataAccess.Domain;
using System;

public static class TransferDtoExtensions
{
    public static bool IsMatchCurrentJourney(this TransferDto transfer, string currentTripId, string currentRouteId)
    {
        if (!string.IsNullOrEmpty(transfer.FromTripId) && transfer.FromTripId != currentTripId)
            return false;

        if (!string.IsNullOrEmpty(transfer.FromRouteId) && transfer.FromRouteId != currentRouteId)
            return false;

        return true;
    }

    public static bool IsAllowDestination(this TransferDto transfer, string tripId, string routeId)
    {
        if (!string.IsNullOrEmpty(transfer.ToTripId) && transfer.ToTripId != tripId)
            return false;

        if (!string.IsNullOrEmpty(transfer.ToRouteId) && transfer.ToRouteId != routeId)
            return false;

        return true;
    }

    public static bool IsAllowTransferType(this TransferDto transfer, int? departureSeconds, TimeSpan arrivalTime)
    {
        // NotPossible always blocks, MinimumTime defers to the timing test, and any other type is
        // allowed.
        if (transfer.TransferType.Equals("NotPossible", StringComparison.OrdinalIgnoreCase))
            return false;

        if (transfer.TransferType.Equals("MinimumTime", StringComparison.OrdinalIgnoreCase))
            return transfer.IsAllowDefault(departureSeconds, arrivalTime);

        return true;
    }

    public static bool IsAllowDefault(this TransferDto transfer, int? departureSeconds, TimeSpan arrivalTime)
    {
        if (departureSeconds is null)
            return false;

        // Seconds of day are compared to the arrival time plus the minimum transfer time, or plus
        // 0 if none is set. Arriving at 08:10 with 120 seconds needs a departure at 29520 seconds
        // (08:12) or later. A missing departure fails.
        var departureTime = TimeSpan.FromSeconds(departureSeconds.GetValueOrDefault());

        return departureTime >= arrivalTime.Add(TimeSpan.FromSeconds(transfer.MinimumTransferTime ?? default));
    }
}
