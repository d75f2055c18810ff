/*
 * Defines a client for the counters server and the two requests sent through it. CounterQuery
 * reads a named counter and IncrementMutation adds to one. Each request carries a fixed GraphQL
 * document, its operation name and an anonymous variables object, and its data fields counter and
 * increment are read back as CounterData and IncrementData.
 */
using System.Net.Http;
using Microsoft.Extensions.Caching.Distributed;
using Microsoft.Extensions.Logging;
using Mivolin.Application.Common.Interfaces;
using Mivolin.Infrastructure.GraphQL;

namespace Mivolin.Infrastructure.Example;

/// <summary>
/// A caller's client for the counters API of stubs/GraphQLServer.
/// </summary>
public class CounterClient : BaseGraphQLClient
{
    public CounterClient(string endpoint, ILogger<CounterClient> logger, IHttpClientFactory httpClientFactory, IDistributedCache distributedCache = null)
        : base(endpoint, logger, httpClientFactory, distributedCache)
    {
    }
}

/// <summary>
/// Reads the counter of a name.
/// </summary>
public class CounterQuery : IGraphQLRequest<CounterData>
{
    public CounterQuery(string name)
    {
        // The anonymous object's property name comes from the parameter, so renaming name would
        // stop it matching $name in the document.
        this.Variables = new { name };
    }

    public string Query => "query Counter($name: String!) { counter(name: $name) }";

    public string OperationName => "Counter";

    public object Variables { get; }
}

public class CounterData
{
    public int Counter { get; set; }
}

/// <summary>
/// Adds to the counter of a name.
/// </summary>
public class IncrementMutation : IGraphQLRequest<IncrementData>
{
    public IncrementMutation(string name, int by)
    {
        this.Variables = new { name, by };
    }

    public string Query => "mutation Increment($name: String!, $by: Int!) { increment(name: $name, by: $by) }";

    public string OperationName => "Increment";

    public object Variables { get; }
}

public class IncrementData
{
    public int Increment { get; set; }
}
