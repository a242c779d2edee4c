namespace Vallalin.Common.ApiModels.Host.AdditionalAttribute;

/// <summary>
/// Overall result of uploading and checking a file.
/// </summary>
public enum FileUploadAndValidateResultStatus
{
    OK,
    WARNING,
    ERROR
}
