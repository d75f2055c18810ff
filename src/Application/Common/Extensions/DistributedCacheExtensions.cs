using System;
using System.Text.Json;
using System.Threading.Tasks;
using Microsoft.Extensions.Caching.Distributed;

namespace Mivolin.Application.Common.Extensions;

/// <summary>
/// Typed records in a distributed cache, stored as JSON.
/// </summary>
public static class DistributedCacheExtensions
{
    /// <summary>
    /// Returns the record stored under <paramref name="key"/>; when there is none, stores the result
    /// of <paramref name="create"/> under it and returns that.
    /// </summary>
    public static async Task<T> GetRecordOrCreateAsync<T>(this IDistributedCache cache, string key, Func<Task<T>> create)
    {
        var json = await cache.GetStringAsync(key);
        if (json is not null)
        {
            return JsonSerializer.Deserialize<T>(json);
        }

        var record = await create();
        await cache.SetStringAsync(key, JsonSerializer.Serialize(record));
        return record;
    }
}
