/*
 * Maps an ILicense onto the LicenseInfo API model, parsing dates, the device limit and the support
 * level from their string forms with the invariant culture.
 */
using Vallalin.Common.ApiModels.Licensing;
using Vallalin.Common.Licensing;
using System;
using System.Collections.Generic;
using System.Globalization;

namespace Vallalin.SharedLogic.Licensing;

public static class LicenseExtensions
{
    public static LicenseInfo ToLicenseInfo(this ILicense license)
    {
        var licenseInfo = new LicenseInfo();

        if (license.Attributes.ContainsKey(LicenseAttributes.ActivationDate))
        {
            licenseInfo.ActivationDateUtc = DateTime.Parse(license.Attributes[LicenseAttributes.ActivationDate], CultureInfo.InvariantCulture);
        }

        // A license without a DeviceCount feature reports 0 devices instead of throwing.
        licenseInfo.MaxDeviceCount = uint.Parse(license.Features.TryGetValue(LicenseFeatures.DeviceCount, out var deviceCount) ? deviceCount : "0", CultureInfo.InvariantCulture);

        licenseInfo.LicenseId = license.Id;
        licenseInfo.ExpirationDateUtc = license.ExpirationDateUtc;
        licenseInfo.SupportExpirationDateUtc = license.SupportExpirationDateUtc;

        if (license.Features.ContainsKey(LicenseFeatures.SupportToken))
        {
            licenseInfo.SupportToken = license.Features[LicenseFeatures.SupportToken];
        }
            
        if (license.Features.ContainsKey(LicenseFeatures.SupportLevel))
        {
            // Parsed case-insensitively into SupportLevel. A name that matches no member makes
            // Enum.Parse throw ArgumentException.
            licenseInfo.SupportLevel = Enum.Parse<Common.Enums.SupportLevel>(license.Features[LicenseFeatures.SupportLevel], true);
        }

        licenseInfo.Params = new Dictionary<string, string>();
        
        // Params gets only attributes whose keys are not in LicenseAttributes.All, so known
        // attributes such as the activation date are not repeated there.
        foreach (var attribute in license.Attributes)
        {
            if (!LicenseAttributes.All.Contains(attribute.Key))
            {
                licenseInfo.Params.Add(attribute.Key, attribute.Value);
            }
        }

        return licenseInfo;
    }
}
