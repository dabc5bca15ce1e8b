// Stand-in for the maker's shared framework (Prireto.Common.Abstractions.Caching): in-process cache service.
using MemoryPack;
using Microsoft.Extensions.Caching.Memory;

namespace Prireto.Common.Abstractions.Caching;

/// <summary>
/// Keeps MemoryPack bytes in an IMemoryCache, so every read returns a fresh copy of the value.
/// </summary>
public class MemoryCacheService(IMemoryCache cache) : ICacheService
{
    public Task<T?> GetMemoryPackAsync<T>(string key) =>
        Task.FromResult(cache.TryGetValue(key, out byte[]? bytes) && bytes is not null
            ? MemoryPackSerializer.Deserialize<T>(bytes)
            : default);

    public Task SetMemoryPackAsync<T>(string key, T value)
    {
        cache.Set(key, MemoryPackSerializer.Serialize(value));
        return Task.CompletedTask;
    }
}
