/*
 * Runs a console demo of the Redis-backed cache: it registers the cache with console logging and
 * takes two named groups from the factory. It then tries set, get, get-or-create (sync, and async
 * with sliding expiry), an ILookup round trip, single-key removal, and a group reset that leaves
 * the other group untouched.
 */
using Evrerel.Interfaces;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;

var services = new ServiceCollection();
services.AddLogging(b => b.AddConsole());
services.AddEvrerelRedisCacheService(o =>
{
    // The first command-line argument, if given, replaces the default local Redis connection
    // string.
    o.Configuration = args.Length > 0 ? args[0] : "localhost:6379";
    o.InstanceName = "example:";
});
using var provider = services.BuildServiceProvider();

var factory = provider.GetRequiredService<ICacheFactory>();
var products = factory.GetCache("products");
var users = factory.GetCache("users");

products.Set("p1", new Product(1, "Tea", 3.5m));
Console.WriteLine($"Get p1: {products.Get<Product>("p1")}");

var calls = 0;
Product Load() { calls++; return new Product(2, "Coffee", 4.2m); }
// Removing p2 first forces a miss, so Load runs on the first call and the second call is served
// from Redis, printing a count of 1.
products.Remove("p2");
Console.WriteLine($"GetOrCreate p2: {products.GetOrCreate("p2", Load)}");
Console.WriteLine($"GetOrCreate p2 again: {products.GetOrCreate("p2", Load)} (func ran {calls} time)");

users.Remove("u1");
var user = await users.GetOrCreateAsync("u1", TimeSpan.FromMinutes(5), () => Task.FromResult(new Product(7, "Ada", 0m)), absoluteExpiration: false);
Console.WriteLine($"GetOrCreateAsync u1 (sliding): {user}");

var byLetter = new[] { "apple", "avocado", "banana" }.ToLookup(s => s[..1]);
products.Set("lookup", byLetter);
var lookup = products.Get<ILookup<string, string>>("lookup")!;
Console.WriteLine($"ILookup: {string.Join("; ", lookup.Select(g => $"{g.Key}=[{string.Join(",", g)}]"))}");

products.Remove("p1");
Console.WriteLine($"After Remove, p1: {products.Get<Product>("p1")?.ToString() ?? "(none)"}");

products.Reset();
Console.WriteLine($"After products.Reset, p2: {products.Get<Product>("p2")?.ToString() ?? "(none)"}, users u1: {users.Get<Product>("u1")}");

record Product(int Id, string Name, decimal Price);
