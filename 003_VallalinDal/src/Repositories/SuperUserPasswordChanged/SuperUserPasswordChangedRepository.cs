/*
 * Records a one-time marker: ShouldUpdate is true while the SuperUserPasswordChangedEntity table
 * has no rows, and MaskAsUpdated inserts an empty row so later checks return false.
 */
using System.Linq;
using Vallalin.Dal.DB;
using Vallalin.Dal.DB.Entities;

namespace Vallalin.Dal.Repositories.SuperUserPasswordChanged;

public class SuperUserPasswordChangedRepository
{
    private readonly DbContext _context;

    public SuperUserPasswordChangedRepository(DbContext context)
    {
        _context = context;
    }

    public bool ShouldUpdate()
    {
        using var session = _context.OpenSession();
        var result = session.Query<SuperUserPasswordChangedEntity>().ToList();
        // Any row count above zero, including duplicates from repeated MaskAsUpdated calls, counts
        // as done.
        return result.Count == 0;
    }

    public void MaskAsUpdated()
    {
        using var session = _context.OpenSession();
        using var transaction = session.BeginTransaction();

        session.Save(new SuperUserPasswordChangedEntity());
        transaction.Commit();
    }
}
