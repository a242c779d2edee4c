/*
 * Attachment storage: fetch one by numeric id, save one, or delete every attachment.
 */
using Vallalin.Dal.DB.Entities;

namespace Vallalin.Dal.Repositories.Attachments;

public interface IAttachmentRepository
{
    Task<AttachmentEntity> Get(long attachmentId);
    Task Save(AttachmentEntity attachment);
    Task DeleteAll();
}
