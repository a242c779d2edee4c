/*
 * Reports an uploaded device-model database file: its file info, a token and an error message.
 * UploadedFile is read-only and created in the constructor, so it is never null.
 */
namespace Vallalin.Common.ApiModels.UpdateDeviceModelDatabase
{
    public class FileUploadAndValidationResult
    {
        public FileUploadAndValidationResult()
        {
            UploadedFile = new UploadedFileInfo();
        }

        public UploadedFileInfo UploadedFile { get; }

        public string Token { get; set; }

        public string Error { get; set; }
    }
}
