/*
 * Reports a license upload check as an error, a token, a file name, and a LicenseInfo list that
 * starts empty rather than null.
 */
using System.Collections.Generic;

namespace Vallalin.Common.ApiModels.Licensing
{
    public class LicenseUploadAndValidationResult
    {
        public string Error { get; set; }
        public string Token { get; set; }
        public string FileName { get; set; }
        public IList<LicenseInfo> LicenseInfo { get; set; } = new List<LicenseInfo>();
    }
}
