/*
 * Creates, signs, stores and loads encrypted licenses and activation requests, and keeps the first
 * loadable license from storage as the current one. Every license is signed with a newly generated
 * key pair, and its public key travels inside the license attributes, so VallalinLicense can check
 * the signature without a shared key. License files hold encrypted license text, and reads and
 * writes of one path go through a per-path async reader/writer lock kept in _syncRoots. Activation
 * validates a license that is not yet activated, re-issues it with an activation date, and
 * refreshes the cached LicenseFile and agent list.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Vallalin.Common.Cryptography;
using Vallalin.Common.Extensions; 
using Vallalin.Common.Licensing.Events;
using Vallalin.Common.ServiceInterfaces;
using log4net;
using Newtonsoft.Json;
using Nito.AsyncEx;
using Standard.Licensing;
using Standard.Licensing.Security.Cryptography;

namespace Vallalin.Common.Licensing
{
    public class LicenseManager
    {

        /// <summary>
        /// Starts a background reload of the cache without awaiting it, so LicenseFile and
        /// LicenseAgentsFromLicenses can still be null right after construction until that reload
        /// finishes. Any exception it throws stays inside the discarded task.
        /// </summary>
        public LicenseManager(IVallalinVersionProvider versionProvider, ILicenseEncryptor encryptor)
        {
            _versionProvider = versionProvider;
            _encryptor = encryptor;
            _syncRoots = new ConcurrentDictionary<string, AsyncReaderWriterLock>();

            Task.Run(async () => { await ReloadLicenseCache(); });
        }

        /// <summary>
        /// Holds the license produced by the latest successful TryActivate, or else the first
        /// license that loads from storage. It is null when none loads.
        /// </summary>
        public ILicense LicenseFile { get; private set; }

        /// <summary>
        /// Agents parsed from the JSON in the Agents feature of LicenseFile. A reload whose license
        /// has no such feature leaves the previous list in place.
        /// </summary>
        public List<LicenseAgent> LicenseAgentsFromLicenses { get; private set; }

        public event EventHandler<LicenseStateChangedEventArgs> LicenseStateChanged;

        /// <summary>
        /// Throws ArgumentException unless features holds MajorVersion. The activation date, when
        /// given, is written with the invariant culture so VallalinLicense can parse it back with
        /// the same culture. Because Add is used, an attributes dictionary that already holds
        /// ActivationDate throws. TryActivate avoids this by first checking that the license is not
        /// activated.
        /// </summary>
        public ILicense CreateLicense(IDictionary<string, string> features,
            IDictionary<string, string> attributes,
            DateTime? activationDate = null)
        {
            if (!features.ContainsKey(LicenseFeatures.MajorVersion))
            {
                throw new ArgumentException("License feature " + LicenseFeatures.MajorVersion + " is missing");
            }

            // A new key pair is made for each license. The private key signs only this one license
            // and is then dropped, while the public key is kept in the attributes for later
            // signature checks.
            var keyGenerator = new KeyGenerator();
            var keys = keyGenerator.GenerateKeyPair();

            // The same passphrase must encrypt the private key and unlock it again in
            // CreateAndSignWithPrivateKey below. It is built from the MajorVersion attribute, or
            // from an empty string when that attribute is absent.
            var passPhrase = CreatePassPhrase(
                attributes.TryGetValue(LicenseFeatures.MajorVersion, out string val) ? val : string.Empty);
            var privateKey = keys.ToEncryptedPrivateKeyString(passPhrase);
            var publicKey = keys.ToPublicKeyString();

            attributes.AddOrUpdate(LicenseAttributes.LicensePublicKey, publicKey);

            if (activationDate.HasValue)
            {
                attributes.Add(LicenseAttributes.ActivationDate,
                    activationDate.Value.ToString(CultureInfo.InvariantCulture));
            }

            var licenseBuilder = License
                .New()
                .As(LicenseType.Standard)
                .WithProductFeatures(features)
                .WithAdditionalAttributes(attributes);

            var license = licenseBuilder.CreateAndSignWithPrivateKey(privateKey, passPhrase);

            return new VallalinLicense(license, _versionProvider);
        }

        /// <summary>
        /// Builds a request license holding only the joined serial numbers, signs it with a
        /// throwaway key pair, and returns its text encrypted by the encryptor. Example:
        /// {"A1","B2"} becomes the SerialNumber feature "A1, B2", which VallalinLicenseRequest
        /// splits back on ", ". An empty array becomes an empty string, which splits into one empty
        /// element.
        /// </summary>
        public string CreateActivationRequest(string[] serialNumbers)
        {
            var strNumbers = string.Join(", ", serialNumbers);
            var features = new Dictionary<string, string> { { LicenseFeatures.SerialNumber, strNumbers } };

            var keyGenerator = new KeyGenerator();
            var keys = keyGenerator.GenerateKeyPair();

            var passPhrase = CreatePassPhrase(strNumbers);
            var privateKey = keys.ToEncryptedPrivateKeyString(passPhrase);

            var licenseBuilder = License
                .New()
                .As(LicenseType.Standard)
                .WithProductFeatures(features);

            var license = licenseBuilder.CreateAndSignWithPrivateKey(privateKey, passPhrase);

            var request = new VallalinLicenseRequest(license);

            var encryptedRequest = _encryptor.Encrypt(request.ToString());
            return encryptedRequest;
        }

        /// <summary>
        /// Reverses CreateActivationRequest. It reads the file under the path's reader lock,
        /// rejects empty content with InvalidDataException, then decrypts, loads and wraps the
        /// request with the running product's major version. A request whose stored Hash differs
        /// from a fresh hash of its text is rejected.
        /// </summary>
        public async Task<VallalinLicenseRequest> GetActivationRequest(string filePath)
        {
            var syncRoot = _syncRoots.GetOrAdd(filePath, key => new AsyncReaderWriterLock());

            string encryptedLicense;

            if (syncRoot != null)
            {
                using (await syncRoot.ReaderLockAsync())
                {
                    encryptedLicense = await File.ReadAllTextAsync(filePath);
                }
            }
            else
            {
                encryptedLicense = await File.ReadAllTextAsync(filePath);
            }

            if (string.IsNullOrEmpty(encryptedLicense))
            {
                throw new InvalidDataException("Request license file " + filePath + " is incorrect");
            }

            var decryptedLicense = _encryptor.Decrypt(encryptedLicense);
            var license = License.Load(decryptedLicense);

            var vallalinLicense = new VallalinLicenseRequest(license, (await _versionProvider.GetVersion()).Major);

            if (vallalinLicense != null && vallalinLicense.Hash != VallalinLicenseRequest.ComputeHash(vallalinLicense.ToString()))
            {
                throw new InvalidDataException("Request license`s hash " + filePath + " is invalid");
            }

            return vallalinLicense;
        }

        /// <summary>
        /// Returns null when ValidateAsNotActivated reports any error, and the cache is then
        /// reloaded from storage instead. On success the license is re-issued with a new key pair
        /// and the current UTC time as activation date, and that in-memory license becomes
        /// LicenseFile. It is not written to disk here, so SaveLicenseAsync must be called to keep
        /// it.
        /// </summary>
        public async Task<ILicense> TryActivate(ILicense license)
        {
            ILicense activatedLicense = null;
            if (!(await license.ValidateAsNotActivated()).Errors.Any())
                activatedLicense = CreateLicense(
                license.Features.ToDictionary(pair => pair.Key, pair => pair.Value),
                license.Attributes.ToDictionary(pair => pair.Key, pair => pair.Value),
                DateTime.UtcNow);

            await ReloadLicenseCache(activatedLicense);
            return activatedLicense;
        }

        /// <summary>
        /// Encryption happens before the writer lock is taken, so the lock covers only the file
        /// write. Locks are keyed by the path string as given, so two spellings of one file get
        /// separate locks.
        /// </summary>
        public async Task SaveLicenseAsync(ILicense license, string filePath)
        {
            var encryptedLicense = _encryptor.Encrypt(license.ToString());

            var syncRoot = _syncRoots.GetOrAdd(filePath, key => new AsyncReaderWriterLock());
            using (await syncRoot.WriterLockAsync())
            {
                await File.WriteAllTextAsync(filePath, encryptedLicense);
            }
        }

        /// <summary>
        /// Only paths containing LicenseStorage.LicenseFolder are read under a lock, and any other
        /// path is read without one. An empty file throws InvalidDataException, and exceptions from
        /// decrypting or parsing are not caught here. The loaded license is not validated.
        /// </summary>
        public async Task<ILicense> LoadLicenseAsync(String filePath)
        {
            AsyncReaderWriterLock syncRoot = null;

            if (filePath.Contains(LicenseStorage.LicenseFolder))
                syncRoot = _syncRoots.GetOrAdd(filePath, key => new AsyncReaderWriterLock());

            string encryptedLicense;

            if (syncRoot != null)
            {
                using (await syncRoot.ReaderLockAsync())
                {
                    encryptedLicense = await File.ReadAllTextAsync(filePath);
                }
            }
            else
            {
                encryptedLicense = await File.ReadAllTextAsync(filePath);
            }

            if (string.IsNullOrEmpty(encryptedLicense))
            {
                throw new InvalidDataException("License file " + filePath + " is empty");
            }

            var decryptedLicense = _encryptor.Decrypt(encryptedLicense);
            var license = License.Load(decryptedLicense);

            return new VallalinLicense(license, _versionProvider);
        }

        /// <summary>
        /// Loads every file LicenseStorage lists, in its order. A file that fails to load is logged
        /// and skipped, so the result can be shorter than the file list or empty instead of
        /// throwing.
        /// </summary>
        public async Task<IEnumerable<ILicense>> SafelyLoadLicensesAsync()
        {
            var result = new List<ILicense>();
            var licenseFiles = LicenseStorage.GetLicenseFiles();
            foreach (var licenseFile in licenseFiles)
            {
                try
                {
                    var license = await LoadLicenseAsync(licenseFile);
                    result.Add(license);
                }
                catch (Exception e)
                {
                    Log.Error($"Failed to load license from {licenseFile} {Environment.NewLine}{e}");
                }
            }

            return result;
        }

        /// <summary>
        /// Deletes the files one at a time, each under its own writer lock.
        /// </summary>
        public async Task DeleteAllLicenses(string licenseFolder)
        {
            var files = LicenseStorage.GetLicenseFiles(licenseFolder);

            foreach (var file in files)
            {
                await DeleteLicense(file);
            }
        }

        /// <summary>
        /// Returns false when the file does not exist. The lock entry is removed while the lock is
        /// still held, so a later call for the same path starts with a new lock.
        /// </summary>
        public async Task<bool> DeleteLicense(string filePath)
        {
            var result = false;

            if (File.Exists(filePath))
            {
                var syncRoot = _syncRoots.GetOrAdd(filePath, key => new AsyncReaderWriterLock());
                using (await syncRoot.WriterLockAsync())
                {
                    File.Delete(filePath);
                    _syncRoots.TryRemove(filePath, out var lockIn);

                    result = true;
                }
            }

            return result;
        }

        /// <summary>
        /// With a license, it caches that license directly. With null, it falls back to the first
        /// license loaded from storage.
        /// </summary>
        private async Task ReloadLicenseCache(ILicense license=null)
        {
            LicenseFile = license ?? (await SafelyLoadLicensesAsync()).FirstOrDefault();
            if (LicenseFile?.Features != null &&
                LicenseFile.Features.TryGetValue(LicenseFeatures.Agents, out var agentsJson))
            {
                LicenseAgentsFromLicenses = JsonConvert.DeserializeObject<List<LicenseAgent>>(agentsJson);
            }
        }

        /// <summary>
        /// Example: the version "3" yields the constant followed by "_3", and an empty string
        /// yields the constant followed by "_".
        /// </summary>
        private string CreatePassPhrase(string version)
        {
            var key = PRIVATE_KEY + "_" + version;
            return key;
        }


        private static readonly ILog Log = LogManager.GetLogger(typeof(LicenseManager));

        private const string PRIVATE_KEY = "<PRIVATE_KEY_PASSPHRASE>";
        private readonly IVallalinVersionProvider _versionProvider;
        private readonly ILicenseEncryptor _encryptor;
        /// <summary>
        /// Holds one lock per path string, created on first use by the file methods and removed by
        /// DeleteLicense.
        /// </summary>
        private readonly ConcurrentDictionary<string, AsyncReaderWriterLock> _syncRoots;
    }
}
