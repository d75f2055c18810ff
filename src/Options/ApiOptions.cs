/*
 * Options holding the API key sent in the GraphQL client's header.
 */
namespace Mivolin.Infrastructure.Options;

public sealed class ApiOptions
{
    public string ApiKey { get; set; } = string.Empty;
}
