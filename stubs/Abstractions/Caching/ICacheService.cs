// Stand-in for the maker's shared framework (Prireto.Common.Abstractions.Caching): MemoryPack cache access.
namespace Prireto.Common.Abstractions.Caching;

/// <summary>
/// Stores values by key in MemoryPack form.
/// </summary>
public interface ICacheService
{
    /// <summary>
    /// The stored value, or default when the key is missing.
    /// </summary>
    Task<T?> GetMemoryPackAsync<T>(string key);

    Task SetMemoryPackAsync<T>(string key, T value);
}
