/*
 * Exercises a CounterClient built over the services a caller registers, against a live server
 * whose endpoint and key come from the environment. Each test counts under a fresh name, so every
 * counter starts at zero.
 */
using System;
using System.Net.Http;
using System.Threading.Tasks;
using Microsoft.Extensions.DependencyInjection;
using Mivolin.Infrastructure;
using Mivolin.Infrastructure.Cache;
using Mivolin.Infrastructure.Example;
using Xunit;

namespace Mivolin.Infrastructure.Tests;

/// <summary>
/// The GraphQL client against the stand-in server that run.sh starts, its endpoint and key read from
/// the environment.
/// </summary>
public class GraphQLClientTests
{
    private static readonly string Endpoint = Environment.GetEnvironmentVariable("GRAPHQL_ENDPOINT");
    private static readonly string ApiKey = Environment.GetEnvironmentVariable("GRAPHQL_API_KEY");

    // The client's memory cache is static: each test counts under its own name.
    private readonly string name = Guid.NewGuid().ToString("N");

    /// <summary>
    /// Adds logging and the GraphQL HTTP client with the given key on top of any services already
    /// registered, then builds the provider.
    /// </summary>
    private static ServiceProvider AddGraphQLHttpClient(IServiceCollection services, string apiKey) =>
        services.AddLogging().AddGraphQLHttpClient(options => options.ApiKey = apiKey).BuildServiceProvider();

    /// <summary>
    /// ActivatorUtilities takes the logger, the HTTP client factory and, when registered, the
    /// distributed cache from the provider, with Endpoint as the only explicit argument.
    /// </summary>
    private static CounterClient CreateClient(IServiceProvider provider) =>
        ActivatorUtilities.CreateInstance<CounterClient>(provider, Endpoint);

    [Fact]
    public async Task MutationsAlwaysReachTheServerWhileQueriesAreCached()
    {
        var client = CreateClient(AddGraphQLHttpClient(new ServiceCollection(), ApiKey));

        var before = await client.SendQueryAsync(new CounterQuery(name));
        // Increment returns the new total: 0 + 5 = 5, then 5 + 5 = 10, so both mutations reached
        // the server.
        var first = await client.SendMutationAsync(new IncrementMutation(name, 5));
        var second = await client.SendMutationAsync(new IncrementMutation(name, 5));

        Assert.Equal(0, before.Counter);
        Assert.Equal(5, first.Increment);
        Assert.Equal(10, second.Increment);
        // The repeated query still answers the 0 stored before the mutations, while SendAsync with
        // cache off reads the server's 10.
        Assert.Equal(0, (await client.SendQueryAsync(new CounterQuery(name))).Counter);
        Assert.Equal(10, (await client.SendAsync(new CounterQuery(name), cache: false)).Counter);
    }

    [Fact]
    public async Task QueriesAreCachedInTheDistributedCacheHandedIn()
    {
        // The per-test prefix keeps this test's Redis keys apart from other runs.
        var provider = AddGraphQLHttpClient(new ServiceCollection().AddRedisCache(new RedisConfiguration
        {
            ConnectionString = Environment.GetEnvironmentVariable("REDIS_CONNECTION"),
            ApplicationPrefix = $"test-{name}:"
        }), ApiKey);
        var client = CreateClient(provider);
        var redisCache = provider.GetRequiredService<IRedisCache>();

        await client.SendQueryAsync(new CounterQuery(name));
        await client.SendMutationAsync(new IncrementMutation(name, 1));

        Assert.Equal(0, (await client.SendQueryAsync(new CounterQuery(name))).Counter);
        // The single key is the cached CounterQuery answer, since the mutation stored nothing.
        Assert.Equal(1, (await redisCache.GetRedisInfoAsync()).RecordCount);
        await redisCache.ClearAllAsync();
        // With the key cleared, the query misses the cache and reads the server's current value, 0
        // + 1 = 1.
        Assert.Equal(1, (await client.SendQueryAsync(new CounterQuery(name))).Counter);
    }

    [Fact]
    public async Task AWrongApiKeyIsRefused()
    {
        // The altered key differs from the server's, so it answers 401, which the test expects to
        // surface as HttpRequestException.
        var client = CreateClient(AddGraphQLHttpClient(new ServiceCollection(), "wrong-" + ApiKey));

        await Assert.ThrowsAsync<HttpRequestException>(() => client.SendMutationAsync(new IncrementMutation(name, 1)));
    }
}
