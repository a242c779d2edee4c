/*
 * Turns PEM text files into X509Certificate2 objects and pulls CN, O and OU values out of
 * distinguished-name strings. Both loaders read the whole file and split it on '-' characters, so
 * each PEM header, base64 body and footer becomes its own piece. The base64 piece is then decoded
 * and passed to the certificate or RSA APIs. The three name regexes are compiled once and shared
 * by every ParseDistinguishedName call.
 */
using System;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using Vallalin.Common.ApiModels.ServerCertificate;

namespace Vallalin.SharedLogic.ServerCertificate
{
    static class CertificateHelper
    {
        /// <summary>
        /// Captures the value after "CN=" up to the first comma that is not escaped with a
        /// backslash, or to the end when the CN ends the subject. The lookbehind keeps "a\,b" whole.
        /// </summary>
        private const string CommonNamePattern = "(CN=)(.*?)((?<!\\\\),.*|$)";
        /// <summary>
        /// Unlike the CN pattern, this one needs an unescaped comma after the value, so an O value
        /// that ends the string is not captured. The OU pattern below works the same way.
        /// </summary>
        private const string OrganizationPattern = "(O=)(.*?)(?<!\\\\),.*";
        private const string OrganizationUnitPattern = "(OU=)(.*?)(?<!\\\\),.*";
        
        private static readonly Regex CommonNameRegex = new Regex(CommonNamePattern, RegexOptions.IgnoreCase | RegexOptions.Compiled);
        private static readonly Regex OrganizationRegex = new Regex(OrganizationPattern, RegexOptions.IgnoreCase | RegexOptions.Compiled);
        private static readonly Regex OrganizationUnitRegex = new Regex(OrganizationUnitPattern, RegexOptions.IgnoreCase | RegexOptions.Compiled);
        
        /// <summary>
        /// Joins a PEM certificate file with a separate PEM private key file. For a key file of
        /// header, body and footer, the split puts the header text at index 0 and the body at index
        /// 1, and FromBase64String ignores the line breaks inside the body. Only the PKCS#8 and
        /// PKCS#1 RSA header forms are imported.
        /// </summary>
        public static async Task<X509Certificate2> LoadPemCertificateFromFileAsync(
            string certificatePath,
            string privateKeyPath,
            CancellationToken cancellationToken = default)
        {
            using X509Certificate2 publicKey = new X509Certificate2(certificatePath);
            string privateKeyText = await File.ReadAllTextAsync(privateKeyPath, cancellationToken);
            string[] privateKeyBlocks = privateKeyText.Split("-", StringSplitOptions.RemoveEmptyEntries);
            byte[] privateKeyBytes = Convert.FromBase64String(privateKeyBlocks[1]);
            using RSA rsa = RSA.Create();
            
            if (privateKeyBlocks[0] == "BEGIN PRIVATE KEY")
            {
                rsa.ImportPkcs8PrivateKey(privateKeyBytes, out _);
            }
            else if (privateKeyBlocks[0] == "BEGIN RSA PRIVATE KEY")
            {
                rsa.ImportRSAPrivateKey(privateKeyBytes, out _);
            }

            // CopyWithPrivateKey returns a new certificate bound to the key and throws if the key
            // does not match the certificate's public key. The using-scoped public certificate and
            // RSA object are disposed when the method returns.
            X509Certificate2 keyPair = publicKey.CopyWithPrivateKey(rsa);

            // Apaches doesnt like Schannel format, fixes ""No private key"" error
            return new X509Certificate2(keyPair.Export(X509ContentType.Pfx));
        }

        /// <summary>
        /// Each certificate yields three non-blank pieces after splitting and trimming: header,
        /// base64 body and footer. With two certificates there are six pieces, certCount is 2, and
        /// the bodies sit at indexes 1 and 4. Pieces beyond a multiple of three are dropped by the
        /// integer division.
        /// </summary>
        public static async Task<X509Certificate2Collection> LoadPemCertificateBundleFromFileAsync(
            string certificateBundlePath,
            CancellationToken cancellationToken = default)
        {
            var collection = new X509Certificate2Collection();

            string bundleText = await File.ReadAllTextAsync(certificateBundlePath, cancellationToken);
            string[] bundleBlocks = bundleText.Split("-", StringSplitOptions.RemoveEmptyEntries)
                                              .Select(b => b.Trim())
                                              .Where(b => !string.IsNullOrWhiteSpace(b))
                                              .ToArray();
            
            int certCount = bundleBlocks.Length / 3;

            for (int i = 0; i < certCount; i++)
            {
                var bytes = Convert.FromBase64String(bundleBlocks[i * 3 + 1]);
                var cert = new X509Certificate2(bytes);
                collection.Add(cert);
            }

            return collection;
        }

        /// <summary>
        /// Each attribute is matched on its own against the whole string, and an attribute with no
        /// match keeps the DistinguishedName default. Example: 'CN=a\,b, O=Org, C=X' gives
        /// CommonName 'a\,b' with the escape kept, and Organization 'Org'.
        /// </summary>
        public static DistinguishedName ParseDistinguishedName(string distinguishedName)
        {
            DistinguishedName result = new DistinguishedName();

            var match = CommonNameRegex.Match(distinguishedName);
            
            if (match.Success)
            {
                result.CommonName = match.Groups[2].Value;
            }
            
            match = OrganizationRegex.Match(distinguishedName);
            
            if (match.Success)
            {
                result.Organization = match.Groups[2].Value;
            }
            
            match = OrganizationUnitRegex.Match(distinguishedName);
            
            if (match.Success)
            {
                result.OrganizationUnit = match.Groups[2].Value;
            }

            return result;
        }
    }
}
