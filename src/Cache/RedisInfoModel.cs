/*
 * Result of a Redis status check: reachability, prefixed key count and connection string.
 */
namespace Mivolin.Infrastructure.Cache;

public class RedisInfoModel
{
    public bool IsAvailable { get; set; }

    public int RecordCount { get; set; }

    public string ConnectionString { get; set; } = "";
}
