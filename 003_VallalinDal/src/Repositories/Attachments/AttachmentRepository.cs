using Vallalin.Dal.DB;
using Vallalin.Dal.DB.Entities;
using NHibernate.Linq;

namespace Vallalin.Dal.Repositories.Attachments;

/// <summary>
/// Attachments are files kept for host events, schedule events and e-mail messages.
/// </summary>
public class AttachmentRepository : IAttachmentRepository
{
    private readonly DbContext _context;

    public AttachmentRepository(DbContext context)
    {
        _context = context;
    }

    /// <summary>
    /// Returns null for an unknown id.
    /// </summary>
    public async Task<AttachmentEntity> Get(long attachmentId)
    {
        using var session = _context.OpenSession();
        return await session.Query<AttachmentEntity>().SingleOrDefaultAsync(x => x.Id == attachmentId);
    }

    public async Task Save(AttachmentEntity attachment)
    {
        using var session = _context.OpenSession();
        using var transaction = session.BeginTransaction();
        await session.SaveOrUpdateAsync(attachment);
        await transaction.CommitAsync();
    }

    public async Task DeleteAll()
    {
        using var session = _context.OpenSession();
        using var transaction = session.BeginTransaction();
        await session.CreateSQLQuery("DELETE FROM attachments").ExecuteUpdateAsync();
        await transaction.CommitAsync();
    }

    /// <summary>
    /// Deletes the attachments that no host event, schedule event or e-mail message refers to.
    /// </summary>
    public async Task Cleanup()
    {
        using var session = _context.OpenSession();
        using var transaction = session.BeginTransaction();
        var query = session.CreateSQLQuery(
            "DELETE FROM attachments a WHERE NOT EXISTS (SELECT 1 FROM host_event e WHERE e.attachment_id = a.id)" +
            " AND NOT EXISTS (SELECT 1 FROM schedule_event s WHERE s.attachment_id = a.id)" +
            " AND NOT EXISTS (SELECT 1 FROM email_messages m WHERE m.attachment_id = a.id)");
        await query.ExecuteUpdateAsync().ConfigureAwait(false);
        await transaction.CommitAsync().ConfigureAwait(false);
    }
}
