/*
 * Decides whether a firmware upload passed validation.
 */
using System.Linq;
using Vallalin.Common.ApiModels.UpdateFirmware;

namespace Vallalin.Common.Extensions
{
    public static class FileUploadAndValidationResultExtensions
    {
        /// <summary>
        /// Returns true only when Error and MissingModelName are null or empty and
        /// MissingProfileNames holds no entries.
        /// </summary>
        public static bool IsValid(this FileUploadAndValidationResult result)
        {
            return string.IsNullOrEmpty(result.Error) &&
                   string.IsNullOrEmpty(result.MissingModelName) &&
                   !result.MissingProfileNames.Any();
        }
    }
}
