/*
 * Reports whether Redis is reachable and how many keys carry the application prefix, and deletes
 * those keys on request. Each call opens its own connection from the configured connection string
 * and disposes it on return. Info requests log and absorb connection failures, while clearing lets
 * them reach the caller. Only the first endpoint the connection returns is scanned.
 */
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using StackExchange.Redis;
using System.Linq;

namespace Mivolin.Infrastructure.Cache;

public class RedisCache: IRedisCache
{
    private readonly RedisConfiguration configuration;
    private readonly ILogger<RedisCache> logger;

    public RedisCache(IOptions<RedisConfiguration> options, ILogger<RedisCache> logger)
    {
        this.configuration = options.Value;
        this.logger = logger;
    }

    public async Task<RedisInfoModel> GetRedisInfoAsync()
    {
        var (connectionSucced, multiplexer) = await TryConnectToRedisAsync();
        // When connecting failed, the multiplexer is null; await using skips disposal of a null
        // value, so this line does not throw before the check below.
        await using var connection = multiplexer;

        if (!connectionSucced)
        {
            return new RedisInfoModel
            {
                ConnectionString = configuration.ConnectionString,
            };
        }

        var endpoint = multiplexer.GetEndPoints().First();
        var server = multiplexer.GetServer(endpoint);
        var database = multiplexer.GetDatabase();

        // Keys are matched by prefix and paged 250 at a time. With the default empty prefix the
        // pattern is "*", so every key in the database is counted. ToArray pulls every page, so
        // the count covers the whole scan.
        var keys = server.Keys(database.Database, $"{configuration.ApplicationPrefix}*", pageSize: 250).ToArray();

        return new RedisInfoModel
        {
            IsAvailable = true,
            RecordCount = keys.Count(),
            ConnectionString = configuration.ConnectionString
        };
    }

    public async Task ClearAllAsync()
    {
        await using var connectionMultiplexer = await ConnectionMultiplexer.ConnectAsync(configuration.ConnectionString);

        var endpoint = connectionMultiplexer.GetEndPoints().First();
        var server = connectionMultiplexer.GetServer(endpoint);
        var database = connectionMultiplexer.GetDatabase();

        // The prefix matches the InstanceName that AddRedisCache gives the distributed cache, so
        // this selects the entries that cache wrote.
        var keys = server.Keys(database.Database, $"{configuration.ApplicationPrefix}*", pageSize: 250).ToArray();

        await database.KeyDeleteAsync(keys);
    }

    /// <summary>
    /// Logs any exception from connecting and returns (false, null), so callers must check the flag
    /// before using the multiplexer.
    /// </summary>
    private async Task<(bool Succeed, IConnectionMultiplexer multiplexer)> TryConnectToRedisAsync()
    {
        try
        {
            var multiplexer = await ConnectionMultiplexer.ConnectAsync(configuration.ConnectionString);

            return (true, multiplexer);
        }
        catch (System.Exception ex)
        {
            logger.LogError($"Can't connect to redis: err: {ex.Message}");
            return (false, null);
        }
    }
}
