/*
 * Reports the result of validating an uploaded firmware file. It holds the file info, a token and
 * an error, plus the target model id, the matched profile ids, any profile or model names that
 * were not found, and the degree of parallelism. IsValid reads Error, MissingModelName and
 * MissingProfileNames.
 */
using System.Collections.Generic;

namespace Vallalin.Common.ApiModels.UpdateFirmware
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

        public int ModelId { get; set; }

        /// <summary>
        /// Both collections start empty rather than null, so IsValid can call Any() on
        /// MissingProfileNames.
        /// </summary>
        public HashSet<int> ProfileIds { get; set; } = new HashSet<int>();
        public List<string> MissingProfileNames { get; set; } = new List<string>();  
        public int DegreeOfParallelism { get; set; } 
        public string MissingModelName { get; set; }
    }
}
