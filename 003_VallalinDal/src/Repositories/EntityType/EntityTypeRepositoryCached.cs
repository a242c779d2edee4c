/*
 * Reads an entity type by id, with a caching wrapper in front of the database lookup.
 * EntityTypeRepository opens a fresh session for each call and returns the first row with that id,
 * or null. EntityTypeRepositoryCached hands that call to IAppCache as a factory, so repeat reads
 * of the same id within DbCacheTimeOut are answered from the cache.
 */
using System;
using System.Threading.Tasks;
using Vallalin.Dal.DB;
using Vallalin.Dal.DB.Entities;
using LazyCache;
using NHibernate.Linq;

namespace Vallalin.Dal.Repositories.EntityType
{
    internal class EntityTypeRepository : IEntityTypeRepository
    {
        private readonly DbContext _context;

        public EntityTypeRepository(DbContext context)
        {
            _context = context;
        }


        public async Task<EntityTypeEntity> Get(int id)
        {
            using (var session = _context.OpenSession())
            {
                var result = await session.Query<EntityTypeEntity>().FirstOrDefaultAsync(x => x.Id == id);
                return result;
            }
        }
    }

    internal class EntityTypeRepositoryCached : RepositoryCached, IEntityTypeRepository
    {
        private readonly EntityTypeRepository _repository;
        private readonly IAppCache _cache;

        public EntityTypeRepositoryCached(EntityTypeRepository repository, IAppCache cache)
        {
            _repository = repository;
            _cache = cache;
        }

        public async Task<EntityTypeEntity> Get(int id)
        {
            Func<Task<EntityTypeEntity>> factory = () => _repository.Get(id);
            // The key combines the method name and the id, so id 7 maps to "Get_7" and each id
            // gets its own cache entry.
            var key = $"{nameof(Get)}_{id}";
            // The factory reaches the database only when the key is not already cached; otherwise
            // the stored entity is returned until DbCacheTimeOut expires.
            var result = await _cache.GetOrAddAsync(key, factory, DbCacheTimeOut.Value);
            return result;
        }
    }
}
