/*
 * Reads support data from the licenses in the Applied state and ignores all others.
 */
using Vallalin.Common.Licensing;
using Vallalin.SharedLogic.Licensing;
using System.Linq;
using System.Threading.Tasks;

namespace Vallalin.SharedLogic.Extensions;

public static class LicenseServiceExtensions
    {
        /// <summary>
        /// Returns the support token of the first applied license, or null when no license is
        /// applied.
        /// </summary>
        public static async Task<string> GetSupportTokenAsync(this LicenseService licenseService)
        { 
        var token = (await licenseService.GetLicenses())
            .Where(l => l.State == LicenseState.Applied)
            .Select(l => l.LicenseInfo.SupportToken)
            .FirstOrDefault();
            return token;
        }

    /// <summary>
    /// Returns the latest non-null support expiration among applied licenses. Max over nullable
    /// values yields null when none qualify instead of throwing.
    /// </summary>
    public static async Task<System.DateTime?> GetSupportExpirationDateUtcAsync(this LicenseService licenseService)
    {
        var supportExpirationDateUtc = (await licenseService.GetLicenses())
            .Where(l => l.State == LicenseState.Applied && l.LicenseInfo.SupportExpirationDateUtc != null)
            .Max(l => l.LicenseInfo.SupportExpirationDateUtc);
        return supportExpirationDateUtc;
    }
}
