/*
 * Contract for one group's cache: typed get and set per key, get-or-create helpers with optional
 * absolute or sliding expiry, single-key removal and a reset of the whole group.
 */
namespace Evrerel.Interfaces;

public interface ICacheService
{
    T? Get<T>(string key);
    Task<T?> GetOrCreateAsync<T>(string key, Func<Task<T>> func);
    Task<T?> GetOrCreateAsync<T>(string key, TimeSpan timeSpan, Func<Task<T>> func, bool absoluteExpiration = true);
    T? GetOrCreate<T>(string key, Func<T> func);
    T? GetOrCreate<T>(string key, TimeSpan timeSpan, Func<T> func, bool absoluteExpiration = true);
    void Remove(string key);
    void Reset();
    T? Set<T>(string key, T value);
    T? Set<T>(string key, T value, TimeSpan timeSpan, bool absoluteExpiration = true);
}
