/*
 * Contract for reporting Redis availability and key count, and for clearing the cached keys.
 */
using System.Threading.Tasks;
using Mivolin.Infrastructure.Cache;

namespace Mivolin.Infrastructure.Cache;

public interface IRedisCache
{
    public Task<RedisInfoModel> GetRedisInfoAsync();
    public Task ClearAllAsync();
}
