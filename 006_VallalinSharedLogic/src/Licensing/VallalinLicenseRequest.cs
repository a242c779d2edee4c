/*
 * Wraps a Standard.Licensing license. It exposes the license's product features read-only, the
 * request entries deserialised from one JSON feature, and an optional major version. The
 * constructor also computes, once, a SHA-256 hash of the license's string form.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Security.Cryptography;
using System.Text;
using Vallalin.Common.ApiModels.Licensing;
using Vallalin.Common.Licensing;
using Newtonsoft.Json;
using Standard.Licensing;

namespace Vallalin.SharedLogic.Licensing
{
    public class VallalinLicenseRequest
    {
        private readonly License _license;

        public IReadOnlyDictionary<string, string> Features { get; }

        public LicenseRequestModel[] RequestInfos { get; }

        public string Hash { get; }

        public string MajorVersion { get; }


        public VallalinLicenseRequest(License license, int? majorVersion = null)
        {
            _license = license;

            Features = new ReadOnlyDictionary<string, string>(license.ProductFeatures.GetAll());
            if (Features.ContainsKey(LicenseFeatures.RequestInfos))
            {
                // RequestInfos stays null when the license has no RequestInfos feature.
                RequestInfos = JsonConvert.DeserializeObject<LicenseRequestModel[]>(_license.ProductFeatures.Get(LicenseFeatures.RequestInfos));
            }

            MajorVersion = majorVersion?.ToString();
            // Hash is taken from ToString, which returns the license's own text, so MajorVersion
            // plays no part in the hash.
            Hash = ComputeHash(ToString());
        }

        public override string ToString() => _license.ToString();

        public static string ComputeHash(string testToHash)
        {
            using (var sha256 = SHA256.Create())
            {
                byte[] bytes = Encoding.UTF8.GetBytes(testToHash);
                byte[] hash = sha256.ComputeHash(bytes);
                // Produces lowercase hex with the separators removed, so the 32 hash bytes become
                // a 64-character string.
                string result = BitConverter.ToString(hash).Replace("-", "").ToLower();
                return result;
            }
        }
    }
}
