/*
 * Hands out one RedisCacheService per group name and reuses it on later calls for that name. Each
 * service shares the injected distributed cache, connection and logger.
 */
using System.Collections.Concurrent;
using Microsoft.Extensions.Caching.Distributed;
using Microsoft.Extensions.Caching.StackExchangeRedis;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using StackExchange.Redis;
using Evrerel.Interfaces;

namespace Evrerel;

public class RedisCacheFactory(
    IDistributedCache cache,
    IConnectionMultiplexer connectionMultiplexer,
    IOptions<RedisCacheOptions>? redisCacheOptions,
    ILogger<RedisCacheService> logger) : ICacheFactory
{
    private readonly ConcurrentDictionary<string, Lazy<ICacheService>> _caches = new();
    public ICacheService GetCache(string groupName)
    {
        // If concurrent callers race in GetOrAdd, only the stored Lazy ever runs, so each group
        // name gets exactly one service instance.
        return _caches
                .GetOrAdd(
                    key: groupName,
                    valueFactory: _ => new Lazy<ICacheService>(() => new RedisCacheService(cache, connectionMultiplexer, redisCacheOptions, logger, groupName)))
                .Value;
    }
}
