using Microsoft.Extensions.Configuration;
using Nest;
using TorroZo.Common.Workflows;
using TorroZo.Restme.Redis;

namespace TorroZo;

// The cache (Redis), the search engine (Elasticsearch) and the job queue of the platform.
public partial class OeCore
{
    public const string JobQueueKey = "torrozo:jobs";

    private RestmeRedisClient _dataCacheRedis;
    private ElasticClient _elastic;

    public RestmeRedisClient DataCacheRedis =>
        _dataCacheRedis ??= new RestmeRedisClient(AppConfig.DataConfig.RedisConnectionString);

    public bool ElasticSearchEnabled => AppConfig.DataConfig.ElasticSearchEnabled;

    public ElasticClient Elastic => _elastic ??= new ElasticClient(
        new ConnectionSettings(new Uri(AppConfig.DataConfig.ElasticSearchUrl))
            .RequestTimeout(TimeSpan.FromMilliseconds(DefaultCancellationTokenTimeoutMilliseconds))
            .MaximumRetries(0));

    // Queues {queue type, entity type, id} as JSON on a Redis list for the job worker.
    public void QueueJob<T>(JobQueueType jobQueueType = default, object refId = null) =>
        QueueJob(typeof(T), jobQueueType, refId);

    public void QueueJob(Type entityType, JobQueueType jobQueueType, object refId) =>
        DataCacheRedis.Database.ListRightPush(JobQueueKey, new
        {
            QueueType = jobQueueType.ToString(),
            EntityType = entityType.FullName,
            Id = refId
        }.JsonSerialize());
}
