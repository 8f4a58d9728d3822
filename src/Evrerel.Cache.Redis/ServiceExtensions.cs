/*
 * Registers the Redis cache stack from one setup action: bound options, an IDistributedCache, a
 * shared connection multiplexer and a singleton factory that hands out a cache service per group.
 */
using Microsoft.Extensions.Caching.StackExchangeRedis;
using StackExchange.Redis;
using Evrerel;
using Evrerel.Interfaces;

namespace Microsoft.Extensions.DependencyInjection;

public static class ServiceExtensions
{
    public static IServiceCollection AddEvrerelRedisCacheService(this IServiceCollection services, Action<RedisCacheOptions> setupAction)
    {
        services.Configure(setupAction);
        services.AddMemoryCache();
        services.AddStackExchangeRedisCache(setupAction);
        // The action runs again here on fresh options, so the connection uses the same
        // Configuration string; it connects when first resolved.
        services.AddSingleton<IConnectionMultiplexer>(sp =>
        {
            var options = new RedisCacheOptions();
            setupAction.Invoke(options);
            var connectionString = options.Configuration!;
            return ConnectionMultiplexer.Connect(connectionString);
        });

        services.AddSingleton<ICacheFactory, RedisCacheFactory>();

        return services;
    }
}
