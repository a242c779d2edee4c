/*
 * Records the latest firmware update's status, its uploaded file info (created empty, not null)
 * and its creation time in UTC.
 */
using System;
using Vallalin.Common.Enums;

namespace Vallalin.Common.ApiModels.UpdateFirmware
{
    public class LastFirmwareUpdateResult
    {
        public FirmwareUpdateStatus Status { get; set; }
        
        public UploadedFileInfo UploadedFile { get; set; } = new UploadedFileInfo();
        
        public DateTime CreateDateUtc { get; set; }
    }
}
