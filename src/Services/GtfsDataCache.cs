/*
 * Caches one asynchronous load per key: callers asking for the same key share one task, built by
 * the first factory supplied, until Invalidate or Clear drops the entry.
 */
using System.Collections.Concurrent;

namespace Prireto.Integration.GTFS.DataAccess.PostgreSQL.Services;

public sealed class GtfsDataCache<TKey, TValue>
{
    private readonly ConcurrentDictionary<TKey, Lazy<Task<TValue>>> _cache = new();

    public Task<TValue> GetAsync(TKey key, Func<Task<TValue>> factory)
    {

        // Under a race GetOrAdd may build extra Lazy wrappers, but only the stored one is ever
        // evaluated, so the factory runs once per stored entry.
        var lazy = _cache.GetOrAdd(key, _ =>
        {
            return new Lazy<Task<TValue>>(factory);
        });

        return lazy.Value;
    }

    public void Invalidate(TKey key)
    {
        _cache.TryRemove(key, out _);
    }

    public void Clear()
    {
        _cache.Clear();
    }
}
