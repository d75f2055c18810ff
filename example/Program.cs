using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Microsoft.Extensions.Caching.Distributed;
using Microsoft.Extensions.DependencyInjection;
using Mivolin.Application.Common.Interfaces;
using Mivolin.Infrastructure.Cache;

namespace Mivolin.Infrastructure.Example;

/// <summary>
/// Runs each job of the library once, as a caller would, and prints what came back.
/// </summary>
public static class Program
{
    /// <summary>
    /// Takes the Redis connection string, the GraphQL endpoint and its API key, in that order, from
    /// the command line or else from REDIS_CONNECTION, GRAPHQL_ENDPOINT and GRAPHQL_API_KEY.
    /// </summary>
    public static async Task Main(string[] args)
    {
        string Setting(int index, string name) => args.Length > index ? args[index] : Environment.GetEnvironmentVariable(name);
        var endpoint = Setting(1, "GRAPHQL_ENDPOINT");
        var apiKey = Setting(2, "GRAPHQL_API_KEY");

        using var provider = new ServiceCollection()
            .AddLogging()
            .AddDateTimeServices()
            .AddGuidServices()
            .AddProductFlowService()
            .AddGraphQLHttpClient(options => options.ApiKey = apiKey)
            .AddRedisCache(new RedisConfiguration { ConnectionString = Setting(0, "REDIS_CONNECTION"), ApplicationPrefix = "example:" })
            .BuildServiceProvider();

        Console.WriteLine($"Clock UtcNow: {provider.GetRequiredService<IDateTimeService>().UtcNow:O}");
        Console.WriteLine($"Offset clock Now: {provider.GetRequiredService<IDateTimeOffsetService>().Now:O}");
        var id = provider.GetRequiredService<IGuidService>().NewGuid();
        Console.WriteLine($"New id: {id}");

        provider.GetRequiredService<IProductFlowService>().Publish(id.ToString(), Guid.NewGuid(), "Counter", "ExampleRun", true,
            new Dictionary<string, object> { ["Source"] = "example" });
        Console.WriteLine("Product-flow event published");

        // The client is handed the registered distributed cache, so its queries are cached in Redis.
        var client = ActivatorUtilities.CreateInstance<CounterClient>(provider, endpoint);
        Console.WriteLine($"GraphQL mutation increment: {(await client.SendMutationAsync(new IncrementMutation("visits", 1))).Increment}");
        Console.WriteLine($"GraphQL query counter: {(await client.SendQueryAsync(new CounterQuery("visits"))).Counter}");

        var cache = provider.GetRequiredService<IDistributedCache>();
        await cache.SetStringAsync("greeting", "hello");
        Console.WriteLine($"Cache read back: {await cache.GetStringAsync("greeting")}");

        var redisCache = provider.GetRequiredService<IRedisCache>();
        var report = await redisCache.GetRedisInfoAsync();
        Console.WriteLine($"Cache report: available {report.IsAvailable}, {report.RecordCount} keys at {report.ConnectionString}");
        await redisCache.ClearAllAsync();
        report = await redisCache.GetRedisInfoAsync();
        Console.WriteLine($"Cache report after clear: available {report.IsAvailable}, {report.RecordCount} keys");
    }
}
