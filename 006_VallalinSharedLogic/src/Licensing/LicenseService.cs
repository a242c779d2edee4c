using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Vallalin.Common.ApiModels.Licensing;
using Vallalin.Common.Enums;
using Vallalin.Common.Licensing;

namespace Vallalin.SharedLogic.Licensing;

/// <summary>
/// The stored licences as the rest of the product sees them: each with its state (valid when it
/// passes the activated-licence validation, expiry included) and its summary.
/// </summary>
public class LicenseService
{
    private readonly LicenseManager _licenseManager;

    public LicenseService(LicenseManager licenseManager)
    {
        _licenseManager = licenseManager;
    }

    public async Task<IList<LicenseStateInfo>> GetLicenses()
    {
        var result = new List<LicenseStateInfo>();
        foreach (var license in await _licenseManager.SafelyLoadLicensesAsync().ConfigureAwait(false))
        {
            var validationResult = await license.ValidateAsActivated().ConfigureAwait(false);
            result.Add(new LicenseStateInfo
            {
                State = validationResult.Errors.Any() ? LicenseState.NotActive : LicenseState.Valid,
                LicenseInfo = license.ToSingleLicenseInfo()
            });
        }

        return result;
    }

    /// <summary>
    /// The support level of the first applied licence, or null when none is applied.
    /// </summary>
    public async Task<SupportLevel?> GetSupportLevelAsync()
    {
        return (await GetLicenses().ConfigureAwait(false))
            .Where(l => l.State == LicenseState.Applied)
            .Select(l => l.LicenseInfo.SupportLevel)
            .FirstOrDefault();
    }
}

public class LicenseStateInfo
{
    public LicenseState State { get; set; }
    public LicenseInfo LicenseInfo { get; set; }
}
