/*
 * Reads group types through a fresh NHibernate session for each call: all of them, one by id, or
 * one by name. Only the id lookup loads the HostTypes collection before the session closes, so
 * only that result can be read for host types after return.
 */
using NHibernate;
using NHibernate.Linq;

namespace Vallalin.Dal.Repositories.GroupType;

public class GroupTypeRepository
{
    private readonly DB.DbContext _context;

    public GroupTypeRepository(DB.DbContext context)
    {
        _context = context;
    }

    /// <summary>
    /// Get all GroupType
    /// </summary>
    public async Task<IList<DB.Entities.GroupTypeEntity>> GetAll()
    {
        using (var session = _context.OpenSession())
        {
            var result = await session.Query<DB.Entities.GroupTypeEntity>()
                             .ToListAsync()
                             .ConfigureAwait(false);
            return result;
        }
    }

    /// <summary>
    /// Get group type by id
    /// </summary>
    public async Task<DB.Entities.GroupTypeEntity> Get(int id)
    {
        using (var session = _context.OpenSession())
        {
            var result = await session.Query<DB.Entities.GroupTypeEntity>()
                .Where(x => x.Id == id)
                .SingleOrDefaultAsync()
                .ConfigureAwait(false);
            // This loads the lazy collection while the session is still open. Once the using block
            // disposes the session, the collection could no longer be loaded.
            NHibernateUtil.Initialize(result?.HostTypes);
            return result;
        }
    }

    /// <summary>
    /// Get group type by name
    /// </summary>
    public async Task<DB.Entities.GroupTypeEntity> Get(string name)
    {
        using (var session = _context.OpenSession())
        {
            var result = await session.Query<DB.Entities.GroupTypeEntity>()
                .Where(x => x.Name == name)
                .FirstOrDefaultAsync()
                .ConfigureAwait(false);
            return result;
        }
    }


}
