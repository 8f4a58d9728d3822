/*
 * Caches JSON-serialized values in Redis under keys scoped to a group name. Redis connection and
 * timeout failures become cache misses or skipped writes, so callers carry on. Reads and writes go
 * through IDistributedCache with keys of the form "group:key". The GetOrCreate methods read first,
 * run the caller's factory on a miss and store the result with absolute or sliding expiry. Reset
 * uses the connection multiplexer directly: it scans one connected server for the group's keys and
 * deletes them in batches.
 */
using Microsoft.Extensions.Caching.Distributed;
using Microsoft.Extensions.Caching.StackExchangeRedis;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using System.Text.Json;
using System.Text.Json.Serialization;
using StackExchange.Redis;
using Evrerel.Interfaces;

namespace Evrerel;

public class RedisCacheService : ICacheService
{
    /// <summary>
    /// Passed to the async cache calls; a token created with new is never in a canceled state.
    /// </summary>
    private static readonly CancellationToken ct = new();
    private readonly IDistributedCache _cache;
    /// <summary>
    /// Applies wherever no duration is given: the shorter Set and GetOrCreate overloads, and
    /// SetAsync with a null expiry.
    /// </summary>
    private readonly TimeSpan DefaultExpiry = TimeSpan.FromMinutes(30);
    private readonly ILogger _logger;
    private readonly JsonSerializerOptions _jsonOptions;
    private readonly IConnectionMultiplexer _connectionMultiplexer;
    private readonly string _instanceName;
    private readonly string _groupName;

    public RedisCacheService(IDistributedCache cache, IConnectionMultiplexer connectionMultiplexer, IOptions<RedisCacheOptions>? redisCacheOptions, ILogger<RedisCacheService> logger, string groupName)
    {
        _cache = cache;
        _logger = logger;
        _connectionMultiplexer = connectionMultiplexer;
        // Kept to rebuild full key names in Reset. The distributed cache puts InstanceName in
        // front of every key it stores, and a server key scan sees those full names.
        _instanceName = redisCacheOptions?.Value?.InstanceName ?? string.Empty;
        // The same options serialize and deserialize, so values round-trip through one naming
        // policy; the added LookupConverter lets ILookup values be cached.
        _jsonOptions = new JsonSerializerOptions
        {
            PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
            DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull
        };
        _jsonOptions.Converters.Add(new LookupConverter());
        _groupName = groupName;
    }

    /// <summary>
    /// An absent or empty entry and a Redis failure both return default; deserialization errors are
    /// not caught here.
    /// </summary>
    public T? Get<T>(string key)
    {
        try
        {
            var json = _cache.GetString(FormatKey(key));
            if (string.IsNullOrEmpty(json)) return default;
            return JsonSerializer.Deserialize<T>(json, _jsonOptions);
        }
        catch (Exception ex) when (IsRedisException(ex))
        {
            _logger.LogWarning(ex, "Redis GET failed for key '{Key}'. Falling back to database.", key);
            return default;
        }
    }

    public async Task<T?> GetOrCreateAsync<T>(string key, Func<Task<T>> func)
        => await GetOrCreateAsync(key, DefaultExpiry, func);

    /// <summary>
    /// Reads, and on a miss awaits func, stores its result for timeSpan and returns it. For 10
    /// minutes with absoluteExpiration false, the entry lives until 10 minutes pass without a read.
    /// GetAsync and SetAsync already absorb Redis failures, so a Redis-type exception reaching this
    /// catch can only come from func, and default is then returned.
    /// </summary>
    public async Task<T?> GetOrCreateAsync<T>(string key, TimeSpan timeSpan, Func<Task<T>> func, bool absoluteExpiration = true)
    {
        try
        {
            var cached = await GetAsync<T>(key, ct);
            if (cached is not null)
                return cached;

            var value = await func();

            await SetAsync(key, value, timeSpan, ct, absoluteExpiration: absoluteExpiration);

            return value;

        }
        catch (Exception ex) when (IsRedisException(ex))
        {
            _logger.LogWarning(ex, "Redis GetOrCreateAsync failed for key '{Key}'.", key);
            return default;
        }

    }

    public T? GetOrCreate<T>(string key, Func<T> func)
        => GetOrCreate(key, DefaultExpiry, func, absoluteExpiration: true);

    /// <summary>
    /// Synchronous counterpart of the async version, with the same read, miss, store order built on
    /// Get and Set.
    /// </summary>
    public T? GetOrCreate<T>(string key, TimeSpan timeSpan, Func<T> func, bool absoluteExpiration = true)
    {
        try
        {
            var cached = Get<T>(key);
            if (cached is not null) return cached;

            var value = func();

            Set(key, value, timeSpan, absoluteExpiration);
            return value;
        }
        catch (Exception ex) when (IsRedisException(ex))
        {
            _logger.LogWarning(ex, "Redis GetOrCreateAsync failed for key '{Key}'.", key);
            return default;

        }
    }

    public void Remove(string key)
    {
        try
        {
            _cache.Remove(FormatKey(key));
        }
        catch (Exception ex) when (IsRedisException(ex))
        {
            _logger.LogWarning(ex, "Redis REMOVE failed for key '{Key}'.", key);
        }
    }

    /// <summary>
    /// An empty or whitespace group name does nothing; otherwise the pattern would cover every key
    /// under the instance name.
    /// </summary>
    public void Reset()
    {
        var prefix = _groupName;
        if (string.IsNullOrWhiteSpace(prefix)) return;

        try
        {
            // Uses the first connected endpoint; if none is connected it logs and returns without
            // deleting anything.
            var server = GetConnectedServer();

            if (server is null)
            {
                _logger.LogWarning("No connected Redis server available for clearing cache with prefix '{Prefix}'.", prefix);
                return;
            }

            var db = _connectionMultiplexer.GetDatabase();
            // For example, instance name "app:" and group "orders" give the pattern "app:orders*",
            // which matches any key starting with that text; the scan fetches 1000 keys per page.
            var fullPrefix = _instanceName + prefix;
            var keys = server.Keys(pattern: fullPrefix + "*", pageSize: 1000);

            bool keepProcessing = true;

            // Each pass enumerates the scan again from its start and takes up to 5000 keys. Keys
            // deleted in earlier passes no longer match, so later passes see the rest. For
            // example, 12000 keys give passes of 5000, 5000 and 2000, and a short batch ends the
            // loop. Exactly 5000 keys end on an empty second pass.
            while (keepProcessing)
            {
                var batch = new List<RedisKey>(capacity: 5000);

                foreach (var key in keys)
                {
                    batch.Add(key);
                    if (batch.Count >= 5000) break;
                }

                if (batch.Count < 5000) keepProcessing = false;

                if (batch.Count > 0)
                {
                    // Deletes the whole batch with one multi-key delete.
                    db.KeyDelete([.. batch]);
                    _logger.LogInformation("Cleared {Count} cache entries with prefix '{Prefix}'.", batch.Count, prefix);
                }
                else
                {
                    _logger.LogDebug("No cache entries found with prefix '{Prefix}' to clear.", prefix);
                    keepProcessing = false;
                }
            }
        }
        catch (OperationCanceledException)
        {
            _logger.LogInformation("Cache clear operation for prefix '{Prefix}' was canceled.", prefix);
        }
        catch (Exception ex) when (IsRedisException(ex))
        {
            // Log and proceed
            _logger.LogWarning(ex, "Failed to clear cache with prefix '{Prefix}'. Business logic should continue.", prefix);
        }
        catch (Exception ex)
        {
            // Unexpected application errors should be logged as Errors
            _logger.LogError(ex, "Unexpected error while clearing cache with prefix '{Prefix}'.", prefix);
        }
    }

    public T? Set<T>(string key, T value)
        => Set(key, value, DefaultExpiry, absoluteExpiration: true);

    /// <summary>
    /// Returns value whether or not the write succeeded. With absoluteExpiration true the entry
    /// expires timeSpan after the write; with false it is sliding and renewed on each read.
    /// Serialization errors are not caught.
    /// </summary>
    public T? Set<T>(string key, T value, TimeSpan timeSpan, bool absoluteExpiration = true)
    {
        try
        {
            var json = JsonSerializer.Serialize(value, _jsonOptions);
            DistributedCacheEntryOptions options = (absoluteExpiration)
                ?new DistributedCacheEntryOptions() { AbsoluteExpirationRelativeToNow = timeSpan} 
                : new DistributedCacheEntryOptions() { SlidingExpiration = timeSpan};
            _cache.SetString(FormatKey(key), json, options);
        }
        catch (Exception ex) when (IsRedisException(ex))
        {
            _logger.LogWarning(ex, "Redis SET failed for key '{Key}'. Skipping cache update.", key);
            // Business logic continues
        }
        return value;
    }

    private async Task<T?> GetAsync<T>(string key, CancellationToken ct = default)
    {
        try
        {
            var json = await _cache.GetStringAsync(FormatKey(key), ct);
            if (string.IsNullOrEmpty(json)) return default;
            return JsonSerializer.Deserialize<T>(json, _jsonOptions);
        }
        catch (Exception ex) when (IsRedisException(ex))
        {
            _logger.LogWarning(ex, "Redis GET failed for key '{Key}'. Falling back to database.", key);
            return default;
        }
    }

    /// <summary>
    /// Async counterpart of Set, used by GetOrCreateAsync; a null expiry falls back to
    /// DefaultExpiry.
    /// </summary>
    private async Task SetAsync<T>(string key, T value, TimeSpan? expiry = null, CancellationToken ct = default, bool absoluteExpiration = true)
    {
        try
        {
            var json = JsonSerializer.Serialize(value, _jsonOptions);
            DistributedCacheEntryOptions options = (absoluteExpiration)
                ? new DistributedCacheEntryOptions() { AbsoluteExpirationRelativeToNow = expiry ?? DefaultExpiry }
                : new DistributedCacheEntryOptions() { SlidingExpiration = expiry ?? DefaultExpiry };

            await _cache.SetStringAsync(FormatKey(key), json, options, ct);
        }
        catch (Exception ex) when (IsRedisException(ex))
        {
            _logger.LogWarning(ex, "Redis SET failed for key '{Key}'. Skipping cache update.", key);
            // Business logic continues
        }
    }

    /// <summary>
    /// Walks the InnerException chain, so an exception that wraps a RedisTimeoutException also
    /// counts. Other exception types propagate to the caller.
    /// </summary>
    private static bool IsRedisException(Exception ex)
    {
        // 1. Check common Redis/Network infrastructure exceptions
        if (ex is RedisConnectionException ||
            ex is RedisTimeoutException ||
            ex is TimeoutException)
        {
            return true;
        }

        // 2. Check for wrapped exceptions
        return ex.InnerException != null && IsRedisException(ex.InnerException);
    }
    /// <summary>
    /// Joins group name and key with a colon: group "orders" and key "42" give "orders:42", and the
    /// distributed cache then adds the instance name in front.
    /// </summary>
    private string FormatKey(string key) => $"{_groupName}:{key}";

    /// <summary>
    /// Includes endpoints found beyond the configured ones. The first whose IsConnected is true is
    /// returned, otherwise null.
    /// </summary>
    private IServer? GetConnectedServer()
    {
        foreach (var endpoint in _connectionMultiplexer.GetEndPoints(configuredOnly: false))
        {
            var server = _connectionMultiplexer.GetServer(endpoint);
            if (server.IsConnected)
                return server;
        }
        return null;
    }
}
