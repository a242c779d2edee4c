/*
 * Combines an overall LicenseState with a license count and the list of LicenseInfo entries.
 */
using System.Collections.Generic;
using Vallalin.Common.Licensing;

namespace Vallalin.Common.ApiModels.Licensing
{
    public class LicenseModel
    {
        public LicenseState State { get; set; }
        public int CountLicenses { get; set; }
        public IList<LicenseInfo> LicenseInfo { get; set; }
    }
}
