using System.Threading;
using System.Threading.Tasks;

namespace Mivolin.Application.Common.Interfaces;

/// <summary>
/// Sends GraphQL requests and returns their <c>data</c>.
/// </summary>
public interface IGraphQLClient
{
    /// <summary>
    /// Sends a query, whose result may be cached.
    /// </summary>
    Task<TResponse> SendQueryAsync<TResponse>(IGraphQLRequest<TResponse> request, CancellationToken token = default);

    /// <summary>
    /// Sends a mutation, never cached.
    /// </summary>
    Task<TResponse> SendMutationAsync<TResponse>(IGraphQLRequest<TResponse> request, CancellationToken token = default);

    /// <summary>
    /// Sends a request, cached only when <paramref name="cache"/> is true.
    /// </summary>
    Task<TResponse> SendAsync<TResponse>(IGraphQLRequest<TResponse> request, bool cache, CancellationToken token = default);
}
