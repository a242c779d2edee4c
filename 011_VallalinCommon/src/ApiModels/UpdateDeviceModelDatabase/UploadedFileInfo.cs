/*
 * Describes an uploaded file by name, creation date and description. The date is kept as text, not
 * as DateTime.
 */
namespace Vallalin.Common.ApiModels.UpdateDeviceModelDatabase
{
    public class UploadedFileInfo
    {
        public string FileName { get; set; }
        
        public string CreatedDate { get; set; }

        public string Description { get; set; }
    }
}
