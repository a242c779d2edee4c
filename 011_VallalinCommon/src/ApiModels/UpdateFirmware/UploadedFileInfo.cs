/*
 * Describes an uploaded firmware file by name, creation date (kept as text), description and
 * version.
 */
namespace Vallalin.Common.ApiModels.UpdateFirmware
{
    public class UploadedFileInfo
    {
        public string FileName { get; set; }

        public string CreatedDate { get; set; }

        public string Description { get; set; }

        public string Version { get; set; }
    }
}
