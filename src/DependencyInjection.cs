/*
 * Extension methods that register the infrastructure services with the container, each returning
 * the collection so calls can be chained. The Redis registration stacks three IDistributedCache
 * layers. It also binds the settings that the status service later reads through IOptions.
 */
using System;
using Microsoft.Extensions.Caching.Distributed;
using Microsoft.Extensions.Caching.StackExchangeRedis;
using DistributedCachePollyDecorator.Policies;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Options;
using Polly;
using Mivolin.Application.Common.Interfaces;
using Mivolin.Infrastructure.Cache;
using Mivolin.Infrastructure.GraphQL;
using Mivolin.Infrastructure.Options;
using Mivolin.Infrastructure.Services;

namespace Mivolin.Infrastructure;

public static class DependencyInjection
{
    public static IServiceCollection AddDateTimeServices(this IServiceCollection services)
    {
        services.AddTransient<IDateTimeService, DateTimeService>();
        services.AddTransient<IDateTimeOffsetService, DateTimeOffsetService>();
        return services;
    }

    public static IServiceCollection AddGuidServices(this IServiceCollection services)
    {
        services.AddTransient<IGuidService, GuidService>();
        return services;
    }

    public static IServiceCollection AddProductFlowService(this IServiceCollection services)
    {
        services.AddTransient<IProductFlowService, ProductFlowService>();
        return services;
    }

    public static IServiceCollection AddGraphQLHttpClient(this IServiceCollection services, Action<ApiOptions> configureOptions)
    {
        services.Configure(configureOptions);
        services.AddHttpClient(BaseGraphQLClient.GraphQlHttpClientName, (serviceProvider, client) =>
        {
            // The key is read from the registered options each time a named client is created, so
            // the values set by configureOptions above apply.
            client.DefaultRequestHeaders.Add("X-Api-Key", serviceProvider.GetRequiredService<IOptions<ApiOptions>>()?.Value?.ApiKey);
        });
        return services;
    }

    /// <summary>
    /// Adds the dependencies for the redis cache.
    /// </summary>
    /// <param name="services">Dependency injection interface.</param>
    /// <param name="configuration">The redis cache configuration.</param>
    public static IServiceCollection AddRedisCache(this IServiceCollection services, RedisConfiguration configuration)
    {
        services.AddStackExchangeRedisCache(options =>
        {
            options.Configuration = configuration.ConnectionString;
            // InstanceName is prepended to every key this cache writes, which lets RedisCache find
            // those keys with its prefix pattern.
            options.InstanceName = configuration.ApplicationPrefix;
        });
        // Wraps the Redis cache in sync and async circuit breakers that count any exception. With
        // the default settings of 2 and 20 minutes, two consecutive failures open the circuit.
        // Further calls then fail fast with BrokenCircuitException for 20 minutes.
        services.AddDistributedCacheDecorator(
            Policy.Handle<Exception>()
                .CircuitBreaker(configuration.CircuitBreakerSettings.ExceptionsAllowedBeforeBreaking,
                    configuration.CircuitBreakerSettings.DurationOfBreak),
            Policy.Handle<Exception>()
                .CircuitBreakerAsync(configuration.CircuitBreakerSettings.ExceptionsAllowedBeforeBreaking,
                    configuration.CircuitBreakerSettings.DurationOfBreak));
        // Registered after the circuit-breaker layer, so it wraps that layer and catches the
        // BrokenCircuitException it throws. Moving this line earlier changes which layer is
        // outermost.
        services.Decorate<IDistributedCache, RedisCacheDecorator>();
        // Copies the passed settings into the options system, so RedisCache receives them through
        // IOptions<RedisConfiguration>.
        services.Configure<RedisConfiguration>(opt =>
        {
            opt.ConnectionString = configuration.ConnectionString;
            opt.ApplicationPrefix = configuration.ApplicationPrefix;
            opt.CircuitBreakerSettings = configuration.CircuitBreakerSettings;
        });
        // Scoped, and each RedisCache call opens a fresh connection, so no connection outlives a
        // call.
        services.AddScoped<IRedisCache, Cache.RedisCache>();
        return services;
    }
}
