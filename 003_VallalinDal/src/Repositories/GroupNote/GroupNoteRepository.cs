/*
 * Reads and writes group notes through NHibernate, opening one short session from the shared
 * DbContext for each call. Reads return a group's notes with their dates converted to UTC. Writes
 * save one note, or a batch, inside a single transaction.
 */
using NHibernate.Linq;

namespace Vallalin.Dal.Repositories.GroupNote;

public class GroupNoteRepository
{
    private readonly DB.DbContext _context;

    public GroupNoteRepository(DB.DbContext context)
    {
        _context = context;
    }

    public async Task<IList<DB.Entities.GroupNoteEntity>> FindAllByGroup(DB.Entities.GroupEntity group)
    {
        using (var session = _context.OpenSession())
        {
            var result = await session.Query<DB.Entities.GroupNoteEntity>()
                .Where(x => x.Group.Id == group.Id)
                .ToListAsync()
                .ConfigureAwait(false);
            // The conversion runs on the loaded entities before they are returned to the caller.
            foreach (DB.Entities.GroupNoteEntity groupNote in result)
            {
                AdjustUtcTimeFormat(groupNote);
            }
            return result;
        }
    }

    public async Task<DB.Entities.GroupNoteEntity> Create(DB.Entities.GroupNoteEntity groupNote)
    {
        using (var session = _context.OpenSession())
        {
            using (var transaction = session.BeginTransaction())
            {
                // The same instance passed in is returned after the commit succeeds.
                await session.SaveAsync(groupNote)
                    .ConfigureAwait(false);
                await transaction.CommitAsync()
                    .ConfigureAwait(false);
            }
        }
        return groupNote;
    }

    public async Task SaveAsync(IEnumerable<DB.Entities.GroupNoteEntity> groupNotes)
    {
        using (var session = _context.OpenSession())
        {
            using (var transaction = session.BeginTransaction())
            {
                // The whole batch shares one transaction. If a save throws before the commit,
                // disposing the transaction rolls back every note in the batch. An empty sequence
                // commits an empty transaction.
                foreach (var groupNote in groupNotes)
                {
                    await session.SaveAsync(groupNote)
                        .ConfigureAwait(false);
                }
                await transaction.CommitAsync()
                    .ConfigureAwait(false);
            }
            }
    }

    /// <summary>
    /// Конвертирует время в utc
    /// </summary>
    /// <param name="entity"></param>
    private static void AdjustUtcTimeFormat(DB.Entities.GroupNoteEntity entity)
    {
        // Null dates stay null. A value of Local or Unspecified kind is shifted by the machine's
        // offset, while a value already marked Utc is left unchanged.
        entity.CreateDate = entity.CreateDate?.ToUniversalTime();
        entity.UpdateDate = entity.UpdateDate?.ToUniversalTime();
    }
}
