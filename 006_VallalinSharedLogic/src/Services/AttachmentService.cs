/*
 * Maps attachments between the repository's AttachmentEntity and the API's VallalinFile. Get
 * converts a stored entity, and Save builds a new entity from a file and returns its id.
 */
using System.Threading.Tasks;
using Vallalin.Common.ApiModels;
using Vallalin.Dal.DB.Entities;
using Vallalin.Dal.Repositories.Attachments;

namespace Vallalin.SharedLogic.Services;

public class AttachmentService
{
    private readonly IAttachmentRepository _attachmentRepository;

    public AttachmentService(IAttachmentRepository attachmentRepository)
    {
        _attachmentRepository = attachmentRepository;
    }

    /// <summary>
    /// Returns null rather than throwing when no attachment has the given id.
    /// </summary>
    public async Task<VallalinFile> Get(long attachmentId)
    {
        var result = (VallalinFile) null;
        var attachmentEntity = await _attachmentRepository.Get(attachmentId);
        if (attachmentEntity != null)
        {
            result = new VallalinFile(attachmentEntity.Name, attachmentEntity.Data, attachmentEntity.Ext);
        }

        return result;
    }
    
    public async Task<long> Save(VallalinFile file)
    {
        AttachmentEntity attachment = new AttachmentEntity();
        attachment.Data = file.Content;
        attachment.Ext = file.ContentType;
        attachment.Name = file.FileName;
        await _attachmentRepository.Save(attachment);
        // The id is read from the same entity instance after the repository's Save has completed.
        return attachment.Id;
    }
}
