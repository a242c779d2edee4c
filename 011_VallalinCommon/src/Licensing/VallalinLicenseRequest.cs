/*
 * Reads an activation request license, exposing its features, the serial numbers split from the
 * SerialNumber feature, the request details deserialized from JSON in RequestInfos, and an
 * optional major version. Hash is a SHA-256 of the license text taken at construction, which
 * LicenseManager.GetActivationRequest compares against a fresh hash.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Security.Cryptography;
using System.Text;
using Vallalin.Common.ApiModels.Licensing;
using Newtonsoft.Json;

namespace Vallalin.Common.Licensing
{
    public class VallalinLicenseRequest
    {

        public IReadOnlyDictionary<string, string> Features { get; }
        public string[] SerialNumbers { get; }

        public LicenseRequestModel[] RequestInfos { get; }

        public string Hash { get; }

        public string MajorVersion { get; }

        /// <summary>
        /// SerialNumbers and RequestInfos stay null when their feature is absent. MajorVersion is
        /// null when no version is passed, as in LicenseManager.CreateActivationRequest.
        /// </summary>
        public VallalinLicenseRequest(Standard.Licensing.License license, int? majorVersion = null)
        {
            _license = license;
            Features = new ReadOnlyDictionary<string, string>(license.ProductFeatures.GetAll());

            if (Features.ContainsKey(LicenseFeatures.SerialNumber))
            {
                SerialNumbers = _license.ProductFeatures.Get(LicenseFeatures.SerialNumber).Split(", ");
            }

            if (Features.ContainsKey(LicenseFeatures.RequestInfos))
            {
                RequestInfos = JsonConvert.DeserializeObject<LicenseRequestModel[]>(_license.ProductFeatures.Get(LicenseFeatures.RequestInfos));
            }

            MajorVersion = majorVersion?.ToString();

            Hash = ComputeHash(this.ToString());
        }

        public override string ToString()
        {
            return _license.ToString();
        }

        /// <summary>
        /// Returns the SHA-256 of the UTF-8 bytes as 64 lowercase hex characters. For example, the
        /// bytes 0xAB 0x01 become "AB-01" from BitConverter, then "ab01".
        /// </summary>
        public static string ComputeHash(string testToHash)
        {
            using (var algorithm = SHA256.Create())
            {
                var inputBytes = Encoding.UTF8.GetBytes(testToHash);
                var outputBytes = algorithm.ComputeHash(inputBytes);
                var sbinary = BitConverter.ToString(outputBytes).Replace("-", "").ToLower();
                return sbinary;
            }
        }

        private readonly Standard.Licensing.License _license;
    }
}
