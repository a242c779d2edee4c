/*
 * Stores unique string entries in custom_data. Exist counts matching rows and Add inserts a new
 * row, and each call uses its own short-lived session.
 */
using Vallalin.Dal.DB;
using Vallalin.Dal.DB.Entities;

namespace Vallalin.Dal.Repositories.CustomData;

public class CustomDataRepository
{
    private readonly DbContext _context;

    public CustomDataRepository(DbContext context)
    {
        _context = context;
    }

    public bool Exist(string entry)
    {
        using var session = _context.OpenSession();
        // Returns true when at least one row holds exactly this entry; the database does the
        // counting.
        return session.Query<CustomDataEntity>().Count(x => x.Entry == entry) > 0;
    }

    public void Add(string entry)
    {
        using (var session = _context.OpenSession())
        using (var transaction = session.BeginTransaction())
        {
            var newEntity = new CustomDataEntity
            {
                Entry = entry
            };
            session.Save(newEntity);
            // Because the entry column is unique, this commit fails for an entry that is already
            // stored.
            transaction.Commit();
        }
    }
}
