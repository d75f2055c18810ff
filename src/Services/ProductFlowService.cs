/*
 * Records a New Relic custom event named by the action, combining caller-supplied extra data with
 * fixed identifying fields. Any failure is swallowed, so publishing never throws to the caller.
 */
using System;
using System.Collections.Generic;
using Mivolin.Application.Common.Interfaces;

namespace Mivolin.Infrastructure.Services;

public class ProductFlowService : IProductFlowService
{
    public void Publish(string id, Guid accountId, string entity, string action, bool sucessed, IDictionary<string, object> extraData = null)
    {
        try
        {
            // The extra data is copied first, and then the five fixed keys are added. If extraData
            // already holds one of those names, Add throws and the empty catch drops the event.
            var data = new Dictionary<string, object>(extraData ?? new Dictionary<string, object>())
            {
                { "Id", id },
                { "ProductType", entity },
                { "AccountId", accountId },
                { "Succeed", sucessed },
                { "ServerName", Environment.MachineName }
            };
            NewRelic.Api.Agent.NewRelic.RecordCustomEvent(action, data);
        }
        catch { }
    }
}
