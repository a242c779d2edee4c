namespace Vallalin.Common.ApiModels.Host.AdditionalAttribute;

/// <summary>
/// Overall result of uploading and checking a file.
/// </summary>
public enum FileUploadAndValidateResultStatus
{
    OK = 0,
    WARNING = 1,
    /// <summary>
    /// The file exists already; an ERROR result stays ERROR.
    /// </summary>
    ExistError = 2,
    ERROR = 3,
    Error = ERROR
}
