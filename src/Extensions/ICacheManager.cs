/*
 * Declares an async cache for T values keyed by string, where setting calls take an optional
 * expiration TimeSpan.
 */
namespace CustomSharedLib.Extensions;

public interface ICacheManager<T>
{
    Task<T> GetAsync(string key);
    Task SetAsync(string key, T value, TimeSpan? expiration = null);
    Task RemoveAsync(string key);
    Task<T> GetOrSetAsync(string key, Func<Task<T>> factory, TimeSpan? expiration = null);
}
