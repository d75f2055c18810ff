using System;
using System.Collections.Generic;

namespace Mivolin.Application.Common.Interfaces;

/// <summary>
/// Publishes product-flow monitoring events.
/// </summary>
public interface IProductFlowService
{
    /// <summary>
    /// Publishes an event named <paramref name="action"/> about an entity of an account.
    /// </summary>
    void Publish(string id, Guid accountId, string entity, string action, bool sucessed, IDictionary<string, object> extraData = null);
}
