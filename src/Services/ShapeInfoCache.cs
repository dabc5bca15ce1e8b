/*
 * Caches shape lists per trip id as shared tasks from async loaders.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Threading.Tasks;
using Prireto.Integration.GTFS.Domain.API;

namespace Prireto.Integration.GTFS.DataAccess.PostgreSQL.Services;

public sealed class ShapeInfoCache
{
    private readonly ConcurrentDictionary<string, Lazy<Task<IList<ShapeJourneyStopShape>>>> _cache = new();

    public Task<IList<ShapeJourneyStopShape>> GetAsync(string tripId, Func<Task<IList<ShapeJourneyStopShape>>> factory)
    {
        // Only the stored Lazy's factory runs, even if racing callers build spares, so all callers
        // share one task; a later caller's factory is ignored, and a faulted task stays until
        // Invalidate or Clear.
        return _cache.GetOrAdd(tripId, _ => new Lazy<Task<IList<ShapeJourneyStopShape>>>(factory)).Value;
    }

    public void Invalidate(string tripId)
    {
        _cache.TryRemove(tripId, out _);
    }
    public void Clear()
    {
        _cache.Clear();
    }
}
