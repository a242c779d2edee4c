/*
 * Reports an upload-and-validate outcome as a status, an error text and a token.
 */
namespace Vallalin.Common.ApiModels.Host.AdditionalAttribute
{
    public class FileUploadAndValidateResult
    {
        public string Error { get; set; }
        public string Token { get; set; }

        public FileUploadAndValidateResultStatus Status { get; set; }
    }
}
