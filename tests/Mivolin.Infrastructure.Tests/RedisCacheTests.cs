using System;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.Extensions.Caching.Distributed;
using Microsoft.Extensions.DependencyInjection;
using Mivolin.Infrastructure;
using Mivolin.Infrastructure.Cache;
using StackExchange.Redis;
using Xunit;

namespace Mivolin.Infrastructure.Tests;

/// <summary>
/// The distributed cache, its report and its clear, against the redis-server that run.sh starts and a
/// closed port, both read from the environment.
/// </summary>
public class RedisCacheTests
{
    private static readonly string Connection = Environment.GetEnvironmentVariable("REDIS_CONNECTION");
    private static readonly string ClosedConnection = Environment.GetEnvironmentVariable("REDIS_CLOSED_CONNECTION");

    private readonly string prefix = $"test-{Guid.NewGuid():N}:";

    /// <summary>
    /// The services as a caller registers them.
    /// </summary>
    private static ServiceProvider AddRedisCache(string connection, string prefix) => new ServiceCollection()
        .AddLogging()
        .AddRedisCache(new RedisConfiguration { ConnectionString = connection, ApplicationPrefix = prefix })
        .BuildServiceProvider();

    [Fact]
    public async Task ValueSetIsReadBackAndStandsInRedisUnderThePrefix()
    {
        var cache = AddRedisCache(Connection, prefix).GetRequiredService<IDistributedCache>();

        await cache.SetStringAsync("greeting", "hello");

        Assert.Equal("hello", await cache.GetStringAsync("greeting"));
        using var redis = await ConnectionMultiplexer.ConnectAsync(Connection);
        Assert.True(await redis.GetDatabase().KeyExistsAsync(prefix + "greeting"));
    }

    [Fact]
    public async Task ValuesFallBackToMemoryWhenRedisIsDownAndOnceTheCircuitIsOpen()
    {
        var cache = AddRedisCache(ClosedConnection, prefix).GetRequiredService<IDistributedCache>();

        // Two failures are allowed before each breaker opens; the later calls meet the open circuit.
        for (var i = 0; i < 3; i++)
        {
            await cache.SetStringAsync($"{prefix}async{i}", $"value{i}");
            Assert.Equal($"value{i}", await cache.GetStringAsync($"{prefix}async{i}"));
            cache.SetString($"{prefix}sync{i}", $"value{i}");
            Assert.Equal($"value{i}", cache.GetString($"{prefix}sync{i}"));
        }
    }

    [Fact]
    public async Task ReportCountsAndClearRemovesOnlyTheKeysUnderThePrefixAndNeitherLeavesAConnectionOpen()
    {
        // The client name marks this test's connections in the server's client list.
        var connection = $"{Connection},name={prefix}";
        var provider = AddRedisCache(connection, prefix);
        var cache = provider.GetRequiredService<IDistributedCache>();
        var redisCache = provider.GetRequiredService<IRedisCache>();
        await cache.SetStringAsync("first", "1");
        await cache.SetStringAsync("second", "2");
        using var redis = await ConnectionMultiplexer.ConnectAsync($"{Connection},allowAdmin=true");
        await redis.GetDatabase().StringSetAsync("other-" + prefix, "kept");
        var server = redis.GetServer(redis.GetEndPoints()[0]);
        var clientsBefore = await CountClientsAsync(server);

        var report = await redisCache.GetRedisInfoAsync();
        await redisCache.ClearAllAsync();

        Assert.True(report.IsAvailable);
        Assert.Equal(2, report.RecordCount);
        Assert.Equal(connection, report.ConnectionString);
        Assert.Null(await cache.GetStringAsync("first"));
        Assert.Equal(0, (await redisCache.GetRedisInfoAsync()).RecordCount);
        Assert.Equal("kept", await redis.GetDatabase().StringGetAsync("other-" + prefix));
        // The server drops a closed connection from its list shortly after the client closes it.
        for (var i = 0; i < 20 && await CountClientsAsync(server) > clientsBefore; i++)
        {
            await Task.Delay(50);
        }
        Assert.Equal(clientsBefore, await CountClientsAsync(server));
    }

    /// <summary>
    /// Counts the server's connections that carry this test's client name.
    /// </summary>
    private async Task<int> CountClientsAsync(IServer server)
        => (await server.ClientListAsync()).Count(client => client.Name == prefix);

    [Fact]
    public async Task ReportSaysUnavailableAndClearThrowsWhenRedisIsDown()
    {
        var redisCache = AddRedisCache(ClosedConnection, prefix).GetRequiredService<IRedisCache>();

        var report = await redisCache.GetRedisInfoAsync();

        Assert.False(report.IsAvailable);
        Assert.Equal(0, report.RecordCount);
        await Assert.ThrowsAsync<RedisConnectionException>(redisCache.ClearAllAsync);
    }
}
