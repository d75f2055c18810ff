// Stand-in for the DistributedCachePollyDecorator package, which no registry here serves: only the
// members that Mivolin.Infrastructure calls, running each cache call through the given Polly policies.
using System;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Caching.Distributed;
using Microsoft.Extensions.DependencyInjection;
using Polly;

namespace DistributedCachePollyDecorator.Policies;

/// <summary>
/// Thresholds of a circuit breaker around the distributed cache.
/// </summary>
public class CircuitBreakerSettings
{
    public TimeSpan DurationOfBreak { get; set; }

    public int ExceptionsAllowedBeforeBreaking { get; set; }
}

/// <summary>
/// Registration of the policy decorator.
/// </summary>
public static class DistributedCacheDecoratorExtensions
{
    /// <summary>
    /// Decorates the registered <see cref="IDistributedCache"/> so that each synchronous call runs
    /// through <paramref name="syncPolicy"/> and each asynchronous one through <paramref name="asyncPolicy"/>.
    /// </summary>
    public static IServiceCollection AddDistributedCacheDecorator(this IServiceCollection services, ISyncPolicy syncPolicy, IAsyncPolicy asyncPolicy)
        => services.Decorate<IDistributedCache>(cache => new PolicyDistributedCache(cache, syncPolicy, asyncPolicy));
}

/// <summary>
/// Runs every call of the inner cache through a policy.
/// </summary>
internal class PolicyDistributedCache : IDistributedCache
{
    private readonly IDistributedCache cache;
    private readonly ISyncPolicy syncPolicy;
    private readonly IAsyncPolicy asyncPolicy;

    public PolicyDistributedCache(IDistributedCache cache, ISyncPolicy syncPolicy, IAsyncPolicy asyncPolicy)
    {
        this.cache = cache;
        this.syncPolicy = syncPolicy;
        this.asyncPolicy = asyncPolicy;
    }

    public byte[] Get(string key) => syncPolicy.Execute(() => cache.Get(key));

    public Task<byte[]> GetAsync(string key, CancellationToken token = default)
        => asyncPolicy.ExecuteAsync(ct => cache.GetAsync(key, ct), token);

    public void Refresh(string key) => syncPolicy.Execute(() => cache.Refresh(key));

    public Task RefreshAsync(string key, CancellationToken token = default)
        => asyncPolicy.ExecuteAsync(ct => cache.RefreshAsync(key, ct), token);

    public void Remove(string key) => syncPolicy.Execute(() => cache.Remove(key));

    public Task RemoveAsync(string key, CancellationToken token = default)
        => asyncPolicy.ExecuteAsync(ct => cache.RemoveAsync(key, ct), token);

    public void Set(string key, byte[] value, DistributedCacheEntryOptions options)
        => syncPolicy.Execute(() => cache.Set(key, value, options));

    public Task SetAsync(string key, byte[] value, DistributedCacheEntryOptions options, CancellationToken token = default)
        => asyncPolicy.ExecuteAsync(ct => cache.SetAsync(key, value, options, ct), token);
}
