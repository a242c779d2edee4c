/*
 * Packs a host's firmware-update result directory for one timestamp into a zip, saves it through
 * the attachment service and returns the new attachment id. When that directory does not exist,
 * nothing is created and null is returned. The work happens in a GUID-named folder under the
 * firmware-update schedule folder, which the finally block deletes whether or not saving succeeds.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Threading.Tasks;
using Vallalin.Common.ApiModels;
using Vallalin.Common.FirmwareUpdate;
using Vallalin.Common.IO;
using Vallalin.Dal.DB.Entities;
using Vallalin.SharedLogic.Services;

namespace Vallalin.SharedLogic.Types
{
    public static class AttachmentCreator
    {
        public static async Task<long?> CreateAttachment(AttachmentService attachmentService, HostEntity host,
            string timestamp)
        {
            long? attachmentId = null;

            var directory = FirmwareUpdateRepository.GetFirmwareUpdateResultDirName(host.Id, timestamp);

            if (Directory.Exists(directory))
            {
                string tempDir = null;
                try
                {
                    tempDir = Path.Combine(FirmwareUpdateRepository.FirmwareUpdateFolder,
                        FirmwareUpdateRepository.FirmwareUpdateForScheduleFolder,
                        Guid.NewGuid().ToString());
                    
                    Directory.CreateDirectory(tempDir);
                    
                    await DirectoryEx.Copy(directory, tempDir, true).ConfigureAwait(false);
                    
                    // The zip gets a random name on disk but is saved under the timestamp, so a
                    // timestamp T yields an attachment named T.zip.
                    var fileName = $"{Guid.NewGuid().ToString()}.zip";
                    var filePath = Path.Combine(tempDir, fileName);
                    
                    ZipFile.CreateFromDirectory(directory, filePath);

                    var name = $"{timestamp}.zip";
                    var data = await File.ReadAllBytesAsync(filePath).ConfigureAwait(false);
                    
                    var file = new VallalinFile(name, data, "application/zip");
                    attachmentId = await attachmentService.Save(file).ConfigureAwait(false);
                }
                finally
                {
                    // tempDir stays null only if building its path threw, in which case there is
                    // nothing to remove.
                    if (tempDir != null)
                    {
                        DirectoryEx.DeleteIfExists(tempDir, true);
                    }
                }
            }

            return attachmentId;
        }
    }
}
