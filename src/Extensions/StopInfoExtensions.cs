/*
 * Builds one stop entry of a journey view from a stop's place in the trip and its stored record.
 * The name is the stored normalized name, and the caller decides whether the stop counts as passed
 * or skipped.
 */
namespace Prireto.Integration.GTFS.DataAccess.PostgreSQL.Extensions;

using Prireto.Integration.GTFS.DataAccess.Domain;
using Prireto.Integration.GTFS.Domain.API;

public static class StopInfoExtensions
{
    public static ShapeJourneyStopStop Transform(
        this StopInfo stopInfo,
        StopDto stopDto,
        bool hasPassed,
        bool isSkipped)
    {
        return new ShapeJourneyStopStop
        {
            StopId = stopDto.Id,
            StopName = stopDto.NormalizedName,
            Sequence = stopInfo.StopSequence,
            Latitude = stopDto.Latitude,
            Longitude = stopDto.Longitude,
            HasPassed = hasPassed,
            IsSkipped = isSkipped
        };
    }
}
