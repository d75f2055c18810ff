namespace Mivolin.Application.Common.Interfaces;

/// <summary>
/// A GraphQL operation whose <c>data</c> is read back as <typeparamref name="TResponse"/>.
/// </summary>
public interface IGraphQLRequest<TResponse>
{
    /// <summary>
    /// The GraphQL document.
    /// </summary>
    string Query { get; }

    /// <summary>
    /// The operation to run in the document, or null.
    /// </summary>
    string OperationName { get; }

    /// <summary>
    /// The variables of the operation, serialized as JSON.
    /// </summary>
    object Variables { get; }
}
