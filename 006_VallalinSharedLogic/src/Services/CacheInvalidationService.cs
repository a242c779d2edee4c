/*
 * Wires every cached repository to Redis when it is constructed. For each repository and each of
 * its invalidation channels, it subscribes a handler that passes the message payload to that
 * repository's ClearCache.
 */
using System.Collections.Generic;
using Vallalin.Dal.Redis.Repositories;
using Vallalin.Dal.Repositories;

namespace Vallalin.SharedLogic.Services;

public class CacheInvalidationService
{
    public CacheInvalidationService(IEnumerable<IRepositoryCached> cachedRepositories, RedisPubSubRepository redisPubSubRepository)
    {
        foreach (var cachedRepository in cachedRepositories)
        {
            foreach (var channel in cachedRepository.InvalidationChannels)
            {
                redisPubSubRepository.Sub<string>(
                    channel,
                    ignored => cachedRepository.ClearCache(ignored)
                );
            }
        }
    }
}
