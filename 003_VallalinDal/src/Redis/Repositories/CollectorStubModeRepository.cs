/*
 * Stores and reads a nullable stub mode under one fixed Redis key through the shared context, with
 * one call per operation and no retry on timeouts.
 */
using System.Threading.Tasks;
using Vallalin.Common.Stubs;
using Vallalin.Dal.Redis;

namespace Vallalin.Dal.Redis.Repositories
{
    public class CollectorStubModeRepository
    {
        private const string STUB_MODE_KEY = "CollectorStubMode";

        private readonly VallalinRedisContext _redisContext;

        public CollectorStubModeRepository(VallalinRedisContext redisContext)
        {
            _redisContext = redisContext;
        }

        public Task Save(StubMode? stubMode)
        {
            // TimeSpan.MaxValue is passed as the expiry instead of the ExpireInMs lifetime that
            // the two-argument context Save applies.
            return _redisContext.Save(STUB_MODE_KEY, stubMode, System.TimeSpan.MaxValue);
        }

        public Task<StubMode?> Get()
        {
            return _redisContext.Get<StubMode?>(STUB_MODE_KEY);
        }
    }
}
