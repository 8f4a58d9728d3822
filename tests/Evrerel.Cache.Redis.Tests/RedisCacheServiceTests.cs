/*
 * Integration tests that run the cache service against a live Redis on localhost:6379, through the
 * library's own registration. They check results through ICacheService and also read raw keys with
 * StackExchange.Redis. Each test gets its own key prefix and provider, and a warning-counting
 * logger lets the outage test confirm that failures are logged instead of thrown.
 */
using Evrerel;
using Evrerel.Interfaces;
using Microsoft.Extensions.Caching.Distributed;
using Microsoft.Extensions.Caching.StackExchangeRedis;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using StackExchange.Redis;
using Xunit;

namespace Evrerel.Cache.Redis.Tests;

public class RedisCacheServiceTests : IDisposable
{
    /// <summary>
    /// xUnit builds a new instance per test, so each test writes under a fresh GUID prefix and
    /// cannot see keys left by another test or run.
    /// </summary>
    private readonly string _instance = $"evrerel-tests:{Guid.NewGuid():N}:";
    private readonly WarningCounter _log = new();
    private readonly ServiceProvider _provider;

    public RedisCacheServiceTests() => _provider = Build("localhost:6379");

    public void Dispose() => _provider.Dispose();

    private ServiceProvider Build(string configuration)
    {
        var services = new ServiceCollection();
        services.AddLogging(b => b.AddProvider(_log));
        services.AddEvrerelRedisCacheService(o => { o.Configuration = configuration; o.InstanceName = _instance; });
        return services.BuildServiceProvider();
    }

    private ICacheService Cache(string group) => _provider.GetRequiredService<ICacheFactory>().GetCache(group);

    private IDatabase Db => _provider.GetRequiredService<IConnectionMultiplexer>().GetDatabase();

    private long CountKeys(string pattern)
    {
        var mux = _provider.GetRequiredService<IConnectionMultiplexer>();
        // Scans only the first endpoint; the pattern carries the instance prefix, so only this
        // test's keys are counted.
        return mux.GetServer(mux.GetEndPoints()[0]).Keys(pattern: _instance + pattern).LongCount();
    }

    public record Item(int Id, string? Name);

    [Fact]
    public void Register_ResolvesRedisServicesAndFactory()
    {
        Assert.IsAssignableFrom<RedisCache>(_provider.GetRequiredService<IDistributedCache>());
        Assert.True(_provider.GetRequiredService<IConnectionMultiplexer>().IsConnected);
        Assert.IsType<RedisCacheFactory>(_provider.GetRequiredService<ICacheFactory>());
    }

    [Fact]
    public void GetCache_SameServicePerGroupName_OtherForAnotherName()
    {
        var factory = _provider.GetRequiredService<ICacheFactory>();
        Assert.Same(factory.GetCache("a"), factory.GetCache("a"));
        Assert.NotSame(factory.GetCache("a"), factory.GetCache("b"));
    }

    [Fact]
    public void Set_StoresCamelCaseJsonUnderPrefixedKeyFor30Minutes_GetReadsItBack()
    {
        var cache = Cache("items");
        Assert.Equal(new Item(1, null), cache.Set("k", new Item(1, null)));

        // The value sits in a hash field named data as camelCase JSON, with the null Name left
        // out, so only the id remains.
        Assert.Equal("{\"id\":1}", (string?)Db.HashGet(_instance + "items:k", "data"));
        var ttl = Db.KeyTimeToLive(_instance + "items:k")!.Value;
        // The default lifetime is 30 minutes; the lower bound allows for time passing between Set
        // and the TTL query.
        Assert.InRange(ttl, TimeSpan.FromMinutes(29), TimeSpan.FromMinutes(30));
        Assert.Equal(new Item(1, null), cache.Get<Item>("k"));
        Assert.Null(cache.Get<Item>("never-set"));
    }

    [Fact]
    public async Task GetOrCreate_RunsFuncOnlyOnMiss_AndLetsFuncsOwnExceptionThrough()
    {
        var cache = Cache("goc");
        var calls = 0;
        Assert.Equal(new Item(1, "a"), cache.GetOrCreate("k", () => { calls++; return new Item(1, "a"); }));
        Assert.Equal(new Item(1, "a"), cache.GetOrCreate("k", () => { calls++; return new Item(2, "b"); }));
        Assert.Equal(new Item(3, "c"), await cache.GetOrCreateAsync("ka", () => { calls++; return Task.FromResult(new Item(3, "c")); }));
        Assert.Equal(new Item(3, "c"), await cache.GetOrCreateAsync("ka", TimeSpan.FromMinutes(1), () => { calls++; return Task.FromResult(new Item(4, "d")); }));
        // Only the first call for each key runs its func: k and ka each miss once, giving two
        // calls in total.
        Assert.Equal(2, calls);

        // Key x is never stored, so the func runs and its own exception reaches the caller.
        Assert.Throws<InvalidOperationException>(() => cache.GetOrCreate<Item>("x", () => throw new InvalidOperationException()));
        await Assert.ThrowsAsync<InvalidOperationException>(() => cache.GetOrCreateAsync<Item>("x", () => throw new InvalidOperationException()));
    }

    [Fact]
    public async Task Expiry_AbsoluteEndsAfterSpan_SlidingIsRenewedByRead()
    {
        var cache = Cache("exp");
        // Trace: abs gets a fixed 1-second life; slide gets 2 seconds that restart on each read.
        cache.Set("abs", new Item(1, null), TimeSpan.FromSeconds(1));
        cache.Set("slide", new Item(2, null), TimeSpan.FromSeconds(2), absoluteExpiration: false);
        Assert.NotNull(cache.Get<Item>("abs"));

        // Reads at about 1, 2 and 3 seconds each come before slide's 2-second window runs out, so
        // it survives; by 3 seconds abs has expired.
        for (var i = 0; i < 3; i++)
        {
            await Task.Delay(1000);
            Assert.NotNull(cache.Get<Item>("slide"));
        }
        Assert.Null(cache.Get<Item>("abs"));

        // With no reads for 3.5 seconds, longer than the 2-second window, slide expires.
        await Task.Delay(3500);
        Assert.Null(cache.Get<Item>("slide"));
    }

    [Fact]
    public void Remove_TakesOneKeyAndLeavesOthers()
    {
        var cache = Cache("rm");
        cache.Set("a", 1);
        cache.Set("b", 2);
        cache.Remove("a");
        // A missing int key reads as the default 0, not null.
        Assert.Equal(0, cache.Get<int>("a"));
        Assert.Equal(2, cache.Get<int>("b"));
    }

    [Fact]
    public async Task Reset_DeletesEveryKeyOfGroupInBatches_LeavesOtherGroups_EmptyGroupDeletesNothing()
    {
        var batch = Db.CreateBatch();
        // 5001 raw keys under the big prefix, written in one pipelined batch, give Reset a large
        // key set to delete.
        var writes = Enumerable.Range(0, 5001).Select(i => batch.StringSetAsync(_instance + "big:" + i, "1")).ToArray();
        batch.Execute();
        await Task.WhenAll(writes);
        Cache("big").Set("k", 1);
        Cache("other").Set("k", 2);
        Cache("").Set("k", 3);

        Cache("big").Reset();
        // Resetting the group with an empty name deletes nothing, not even its own key k, and
        // other groups keep their keys too.
        Cache("").Reset();

        Assert.Equal(0, CountKeys("big*"));
        Assert.Equal(2, Cache("other").Get<int>("k"));
        Assert.Equal(3, Cache("").Get<int>("k"));
    }

    [Fact]
    public void Lookup_RoundTripsGroupsAndValues_NullStaysNull()
    {
        var cache = Cache("lookup");
        cache.Set("l", new[] { ("a", 1), ("a", 2), ("b", 3) }.ToLookup(x => x.Item1, x => x.Item2));
        var lookup = cache.Get<ILookup<string, int>>("l")!;
        Assert.Equal(["a", "b"], lookup.Select(g => g.Key));
        Assert.Equal([1, 2], lookup["a"]);
        Assert.Equal([3], lookup["b"]);

        // A null lookup is stored and read back as null, not as an empty lookup.
        cache.Set<ILookup<string, int>?>("n", null);
        Assert.Null(cache.Get<ILookup<string, int>>("n"));
    }

    [Fact]
    public async Task RedisDown_EveryCallLogsWarningAndGoesOn()
    {
        // Port 1 has no Redis; abortConnect=false lets the provider build anyway, and the 200 ms
        // timeouts keep each failing call short.
        using var down = Build("localhost:1,abortConnect=false,connectTimeout=200,syncTimeout=200,asyncTimeout=200");
        var cache = down.GetRequiredService<ICacheFactory>().GetCache("down");

        Assert.Null(cache.Get<Item>("k"));
        Assert.Equal(new Item(1, null), cache.Set("k", new Item(1, null)));
        Assert.Equal(new Item(2, null), cache.GetOrCreate("k", () => new Item(2, null)));
        Assert.Equal(new Item(3, null), await cache.GetOrCreateAsync("k", () => Task.FromResult(new Item(3, null))));
        cache.Remove("k");
        cache.Reset();
        // Every call returns as if the cache missed or succeeded, and the six calls together must
        // produce exactly eight warnings.
        Assert.Equal(8, _log.Warnings);
    }

    private sealed class WarningCounter : ILoggerProvider, ILogger
    {
        public int Warnings;
        public ILogger CreateLogger(string categoryName) => this;
        public IDisposable? BeginScope<TState>(TState state) where TState : notnull => null;
        public bool IsEnabled(LogLevel logLevel) => true;
        public void Log<TState>(LogLevel logLevel, EventId eventId, TState state, Exception? exception, Func<TState, Exception?, string> formatter)
        {
            if (logLevel == LogLevel.Warning) Interlocked.Increment(ref Warnings);
        }
        public void Dispose() { }
    }
}
