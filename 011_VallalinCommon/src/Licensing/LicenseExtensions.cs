/*
 * Turns an ILicense into LicenseInfo objects. ToLicenseInfo deserializes the JSON list held in the
 * Agents feature and stamps each entry with the licence's activation date and extra attributes.
 * ToSingleLicenseInfo builds one summary from the licence's features, its dates and its
 * attributes. Both use LicenseAttributes.All to keep reserved keys out of Params.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using Vallalin.Common.ApiModels.Licensing;
using Newtonsoft.Json;

namespace Vallalin.Common.Licensing
{
    public static class LicenseExtensions
    {
        public static List<LicenseInfo> ToLicenseInfo(this ILicense license)
        {
            var result = new List<LicenseInfo>();
            // Without an Agents feature the list comes back empty rather than null.
            if (license.Features.ContainsKey(LicenseFeatures.Agents))
            {
                // The feature value is a JSON array of LicenseInfo; each element becomes one agent
                // entry.
                var defaultAgentLicenseInfo = JsonConvert.DeserializeObject<List<LicenseInfo>>(license.Features[LicenseFeatures.Agents]);
                foreach (var agentLicenseInfo in defaultAgentLicenseInfo)
                {
                    if (license.Attributes.ContainsKey(LicenseAttributes.ActivationDate))
                    {
                        // The activation date is parsed with the invariant culture, so its text
                        // must not depend on the machine's locale; text that cannot be parsed
                        // throws a FormatException.
                        agentLicenseInfo.ActivationDateUtc = DateTime.Parse(license.Attributes[LicenseAttributes.ActivationDate], CultureInfo.InvariantCulture);
                    }

                    foreach (var attribute in license.Attributes)
                    {
                        // Reserved keys (public key, activation date, creation date) are skipped;
                        // every other attribute is added, and Add throws if the deserialized
                        // Params already has that key.
                        if (!LicenseAttributes.All.Contains(attribute.Key))
                        {
                            agentLicenseInfo.Params.Add(attribute.Key, attribute.Value);
                        }
                    }

                    result.Add(agentLicenseInfo);
                }
            }
            
            return result;
        }

        /// <summary>
        /// The summary of one licence (ToLicenseInfo gives its agents).
        /// </summary>
        public static LicenseInfo ToSingleLicenseInfo(this ILicense license)
        {
            var licenseInfo = new LicenseInfo();

            if (license.Attributes.ContainsKey(LicenseAttributes.ActivationDate))
            {
                licenseInfo.ActivationDateUtc = DateTime.Parse(license.Attributes[LicenseAttributes.ActivationDate], CultureInfo.InvariantCulture);
            }

            // A missing Device Count feature becomes "0"; for example "25" gives 25, while text
            // that is not an unsigned integer throws a FormatException.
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
                // The level name is parsed ignoring case; a name that is not in SupportLevel
                // throws an ArgumentException.
                licenseInfo.SupportLevel = Enum.Parse<Enums.SupportLevel>(license.Features[LicenseFeatures.SupportLevel], true);
            }

            // A new dictionary is created here, so Params holds only the licence's non-reserved
            // attributes.
            licenseInfo.Params = new Dictionary<string, string>();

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
}
