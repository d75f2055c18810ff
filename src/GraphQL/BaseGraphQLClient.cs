/*
 * Base for GraphQL clients that POST queries to one endpoint as JSON and return the data field of
 * the response. Queries may be cached, keyed by request type and variables: in the injected
 * distributed cache when one is present, otherwise in a static memory cache. Mutations always go
 * straight to the server. The HttpClient is created lazily from a named factory client, and
 * Dispose releases it only if it was created.
 */
using System;
using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Caching.Distributed;
using Microsoft.Extensions.Caching.Memory;
using Microsoft.Extensions.Logging;
using Mivolin.Application.Common.Extensions;
using Mivolin.Application.Common.Interfaces;

namespace Mivolin.Infrastructure.GraphQL;

public abstract class BaseGraphQLClient : IGraphQLClient, IDisposable
{
    public const string GraphQlHttpClientName = "GraphQlHttpClient";
    /// <summary>
    /// Shared by every subclass and instance, so when no distributed cache is injected, identical
    /// requests from different clients hit the same entries.
    /// </summary>
    private static readonly MemoryCache MemoryCache = new MemoryCache(new MemoryCacheOptions());

    private readonly string endpoint;
    private readonly ILogger logger;
    private readonly Lazy<HttpClient> httpClient;

    private readonly IDistributedCache distributedCache;

    /// <summary>
    /// A subclass that overrides this to false makes its queries bypass caching, as mutations do.
    /// </summary>
    public virtual bool AllowCacheQueries { get; } = true;

    protected BaseGraphQLClient(string endpoint, ILogger logger, IHttpClientFactory httpClientFactory, IDistributedCache distributedCache = null)
    {
        this.endpoint = endpoint;
        this.logger = logger;
        this.distributedCache = distributedCache;
        // Deferred so the overridable GetHttpClientName is not called from the constructor; the
        // first send creates the client.
        httpClient = new Lazy<HttpClient>(() => httpClientFactory.CreateClient(GetHttpClientName()));
    }

    /// <inheritdoc cref="IGraphQLClient.SendQueryAsync{TResponse}(IGraphQLRequest{TResponse}, CancellationToken)"/>
    public Task<TResponse> SendQueryAsync<TResponse>(IGraphQLRequest<TResponse> request, CancellationToken token = default) =>
        SendAsync(request, true, token);

    /// <inheritdoc cref="IGraphQLClient.SendMutationAsync{TResponse}(IGraphQLRequest{TResponse}, CancellationToken)"/>
    public Task<TResponse> SendMutationAsync<TResponse>(IGraphQLRequest<TResponse> request, CancellationToken token = default) =>
        SendAsync(request, false, token);

    /// <inheritdoc cref="IGraphQLClient.SendAsync{TResponse}(IGraphQLRequest{TResponse}, bool, CancellationToken)"/>
    public Task<TResponse> SendAsync<TResponse>(IGraphQLRequest<TResponse> request, bool cache, CancellationToken token = default) =>
        cache && AllowCacheQueries ? GetValueFromCacheAsync(request, token) : GetValueAsync(request, token);

    public void Dispose()
    {
        if (httpClient.IsValueCreated)
        {
            httpClient.Value.Dispose();
        }
        GC.SuppressFinalize(this);
    }

    protected virtual string GetHttpClientName() => GraphQlHttpClientName;

    private Task<TResponse> GetValueFromCacheAsync<TResponse>(IGraphQLRequest<TResponse> request, CancellationToken token = default)
    {
        // The query text is not part of the key, so two requests of the same type with equal
        // variables share one cached result. For example, variables {"id":1} give the key
        // "<request type>|{"id":1}", and null variables serialize to "null".
        var cacheKey = $"{request.GetType()?.ToString()}|{JsonSerializer.Serialize(request.Variables)}";

        if (distributedCache is not null)
        {
            // Cache lookup and the handling of a missing entry belong to the
            // GetRecordOrCreateAsync extension, with GetValueAsync as the factory.
            return distributedCache.GetRecordOrCreateAsync(cacheKey, () => GetValueAsync(request, token));
        }

        return MemoryCache.GetOrCreateAsync(cacheKey, async entry =>
        {
            // Sliding, so an entry read at least once every 10 minutes stays cached.
            entry.SlidingExpiration = TimeSpan.FromMinutes(10);

            return await GetValueAsync(request, token);
        });
    }

    private async Task<TResponse> GetValueAsync<TResponse>(IGraphQLRequest<TResponse> request, CancellationToken token = default)
    {
        var data = new
        {
            query = request.Query,
            operationName = request.OperationName,
            variables = request.Variables
        };

        using var response = await httpClient.Value.PostAsJsonAsync(endpoint, data, token);
        // The body is read before the status check, so it is logged even for error responses.
        var responseContent = await response.Content.ReadAsStringAsync(token);

        logger.LogDebug("GraphQL response: {json}", responseContent);

        response.EnsureSuccessStatusCode();

        // Web defaults match property names case-insensitively. Only the data member is mapped, so
        // other members of the response are ignored.
        var deserialized = JsonSerializer.Deserialize<GraphQLResponse<TResponse>>(responseContent,
            new JsonSerializerOptions(JsonSerializerDefaults.Web));

        return deserialized.Data;
    }
}

public class GraphQLResponse<TResponse>
{
    [System.Text.Json.Serialization.JsonPropertyName("data")]
    public TResponse Data { get; set; }
}
