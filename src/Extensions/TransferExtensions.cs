/*
 * Converts a parsed transfer into its stored object with the two stop keys the caller resolved.
 * The type is stored by its name, and the minimum time becomes an integer or stays null.
 */
namespace Prireto.Integration.GTFS.DataAccess.PostgreSQL.Extensions;

using Prireto.Common.Core.Extensions;
using Prireto.Integration.GTFS.DataAccess.Domain;
using Prireto.Integration.GTFS.Entities;

internal static class TransferExtensions
{
    internal static TransferDto ToTransferDto(this Transfer source, long fromStopPk, long toStopPk)
    {
        return new TransferDto
        {
            FromStopId = source.FromStopId,
            ToStopId = source.ToStopId,
            FromRouteId = source.FromRouteId,
            ToRouteId = source.ToRouteId,
            FromTripId = source.FromTripId,
            ToTripId = source.ToTripId,
            FromStopPk = fromStopPk,
            ToStopPk = toStopPk,
            TransferType = source.TransferType.ToString(),
            MinimumTransferTime = source.MinimumTransferTime?.ToInteger()
        };
    }
}
