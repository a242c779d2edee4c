/*
 * Runs the attachment repository's cleanup once per Run call. Any exception is logged with its
 * full text instead of being thrown, so Run completes normally even when cleanup fails.
 */
using System.Threading.Tasks;
using log4net;
using System;
using Vallalin.Dal.Repositories.Attachments;

namespace Vallalin.SharedLogic.Services;

public class AttachmentsCleanupService
{
    private readonly AttachmentRepository _attachmentRepository;
    private readonly ILog _log = LogManager.GetLogger(typeof(AttachmentsCleanupService));

    public AttachmentsCleanupService(AttachmentRepository attachmentRepository)
    {
        _attachmentRepository = attachmentRepository;
    }
    
    public async Task Run()
    {
        try
        {
            await _attachmentRepository.Cleanup();
        }
        catch (Exception e)
        {
            _log.Error($"Failed to cleanup attachments.{Environment.NewLine}{e}");
        }
    }
}
