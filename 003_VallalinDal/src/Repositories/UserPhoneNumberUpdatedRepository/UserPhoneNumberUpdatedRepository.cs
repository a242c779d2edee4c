/*
 * Records a one-time marker for the phone number update: ShouldUpdate is true while
 * UserPhoneNumberUpdatedEntity has no rows, and MaskAsUpdated adds an empty row so later checks
 * return false.
 */
using System.Linq;
using Vallalin.Dal.DB;
using Vallalin.Dal.DB.Entities;

namespace Vallalin.Dal.Repositories.UserPhoneNumberUpdatedRepository;

public class UserPhoneNumberUpdatedRepository
{
    private readonly DbContext _context;

    public UserPhoneNumberUpdatedRepository(DbContext context)
    {
        _context = context;
    }

    public bool ShouldUpdate()
    {
        using var session = _context.OpenSession();
        var result = session.Query<UserPhoneNumberUpdatedEntity>().ToList();
        // Any row count above zero, duplicates included, counts as done.
        return result.Count == 0;
    }

    public void MaskAsUpdated()
    {
        using var session = _context.OpenSession();
        using var transaction = session.BeginTransaction();

        session.Save(new UserPhoneNumberUpdatedEntity());
        transaction.Commit();
    }
}
