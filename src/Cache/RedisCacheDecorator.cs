/*
 * Wraps another distributed cache so that Redis failures fall back to a process-local memory cache
 * instead of surfacing. Each operation runs through one of the TryExecute helpers, which catch
 * only circuit-breaker and Redis exceptions, log them and report failure. Reads then fall back to
 * the memory cache and writes go to it, while removes clear it in both cases. Other exception
 * types still propagate.
 */
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Caching.Distributed;
using Microsoft.Extensions.Caching.Memory;
using Microsoft.Extensions.Logging;
using Polly.CircuitBreaker;
using StackExchange.Redis;
using System;

namespace Mivolin.Infrastructure.Cache;

public class RedisCacheDecorator : IDistributedCache
{
    private readonly IDistributedCache distributedCache;
    private readonly ILogger<RedisCacheDecorator> logger;

    /// <summary>
    /// Static, so every decorator instance in the process shares one fallback store, whatever its
    /// container lifetime.
    /// </summary>
    private static readonly MemoryCache MemoryCache = new MemoryCache(new MemoryCacheOptions());

    public RedisCacheDecorator(IDistributedCache distributedCache, ILogger<RedisCacheDecorator> logger)
    {
        this.distributedCache = distributedCache;
        this.logger = logger;
    }

    /// <summary>
    /// The fallback is read only when the Redis call fails. A successful call that returns null for
    /// a missing key is passed back as is, even if the memory cache holds that key.
    /// </summary>
    public byte[] Get(string key)
        => TryExecuteAction(() => distributedCache.Get(key), out var value) ? value : MemoryCache.Get<byte[]>(key);

    public async Task<byte[]> GetAsync(string key, CancellationToken token = default)
    {
        var result = await TryExecuteActionAsync(() => distributedCache.GetAsync(key, token));

        return result.Success ? result.Value : MemoryCache.Get<byte[]>(key);
    }

    /// <summary>
    /// A failed refresh is logged and ignored. Fallback entries have a fixed lifetime, so there is
    /// nothing to slide.
    /// </summary>
    public void Refresh(string key)
        => TryExecuteAction(() => distributedCache.Refresh(key));

    public Task RefreshAsync(string key, CancellationToken token = default)
        => TryExecuteActionAsync(() => distributedCache.RefreshAsync(key, token));

    /// <summary>
    /// The fallback entry is dropped whether or not Redis succeeds, so one written during an outage
    /// cannot outlive a later remove.
    /// </summary>
    public void Remove(string key)
    {
        TryExecuteAction(() => distributedCache.Remove(key));
        MemoryCache.Remove(key);
    }

    public async Task RemoveAsync(string key, CancellationToken token = default)
    {
        await TryExecuteActionAsync(() => distributedCache.RemoveAsync(key, token));
        MemoryCache.Remove(key);
    }

    public void Set(string key, byte[] value, DistributedCacheEntryOptions options)
    {
        if (TryExecuteAction(() => distributedCache.Set(key, value, options)))
        {
            return;
        }

        // Reached only when Redis failed. The caller's options are not applied here: the entry
        // expires 10 minutes after writing. A value set during an outage is therefore returned by
        // Get for up to ten minutes, and only while Redis keeps failing at read time.
        MemoryCache.Set(key, value, TimeSpan.FromMinutes(10));
    }

    public async Task SetAsync(string key, byte[] value, DistributedCacheEntryOptions options, CancellationToken token = default)
    {
        if (await TryExecuteActionAsync(() => distributedCache.SetAsync(key, value, options, token)))
        {
            return;
        }

        MemoryCache.Set(key, value, TimeSpan.FromMinutes(10));
    }

    /// <summary>
    /// Adapts a void action to the generic helper by returning true, so success becomes the
    /// helper's return value and the result is discarded.
    /// </summary>
    private bool TryExecuteAction(Action action)
        => TryExecuteAction(() =>
        {
            action();
            return true;
        }, out _);

    private async Task<bool> TryExecuteActionAsync(Func<Task> action)
        => (await TryExecuteActionAsync(async () =>
        {
            await action();
            return true;
        })).Success;

    /// <summary>
    /// On a caught exception, result is set to default and false is returned; any other exception
    /// type escapes to the caller.
    /// </summary>
    private bool TryExecuteAction<T>(Func<T> action, out T result)
    {
        try
        {
            result = action();
            return true;
        }
        catch (BrokenCircuitException ex)
        {
            logger.LogError($"Redis CircuitBreaker Open: {ex.Message}");
        }
        catch (RedisException ex)
        {
            logger.LogError($"RedisException: {ex.Message}");
        }

        result = default;
        return false;
    }

    /// <summary>
    /// A new RedisCacheResult has Success false and Value default, which is what callers receive
    /// after a caught exception.
    /// </summary>
    private async Task<RedisCacheResult<T>> TryExecuteActionAsync<T>(Func<Task<T>> action)
    {
        try
        {
            return new RedisCacheResult<T>
            {
                Success = true,
                Value = await action()
            };
        }
        catch (BrokenCircuitException ex)
        {
            logger.LogError($"Redis CircuitBreaker Open: {ex.Message}");
        }
        catch (RedisException ex)
        {
            logger.LogError($"RedisException: {ex.Message}");
        }
        return new RedisCacheResult<T>();
    }
}

/// <summary>
/// Carries the success flag and the value together, because async methods cannot take out
/// parameters.
/// </summary>
internal class RedisCacheResult<T>
{
    public bool Success { get; set; }

    public T Value { get; set; }
}
