using System;
using DistributedCachePollyDecorator.Policies;

namespace Mivolin.Infrastructure.Cache;

/// <summary>
/// Settings for the Redis connection, key prefix and circuit breaker.
/// </summary>
public class RedisConfiguration
{
    public string ConnectionString { get; set; } = "";

    /// <summary>
    /// It helps to limit the number of the redis calling when if the service is unavailable
    /// </summary>
    public CircuitBreakerSettings CircuitBreakerSettings { get; set; } = new CircuitBreakerSettings
    {
        DurationOfBreak = TimeSpan.FromMinutes(20),
        ExceptionsAllowedBeforeBreaking = 2
    };

    /// <summary>
    /// Used both as the cache instance name and as the key pattern prefix.
    /// </summary>
    public string ApplicationPrefix { get; set; } = "";
}
