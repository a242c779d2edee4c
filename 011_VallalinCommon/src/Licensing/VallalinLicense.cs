/*
 * Wraps a loaded Standard.Licensing license, exposes its product features and additional
 * attributes as read-only dictionaries, and parses the identifiers and dates it carries. Both
 * validate methods share one chain built by CreateValidationChain. That chain covers required
 * features, a signature check against the public key stored in the license itself, the product id,
 * the major version against the running product, and expiry when an expiration date is present.
 * Each method then adds its own activation-date check and turns the failures into a
 * LicenseValidationResult holding every message, plus the messages other than major-version
 * mismatches.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using Vallalin.Common.Licensing.ValidationFailures;
using Vallalin.Common.ServiceInterfaces;
using Standard.Licensing.Validation;

namespace Vallalin.Common.Licensing
{
    internal class VallalinLicense : ILicense
    {

        /// <summary>
        /// Dates are parsed with the invariant culture, which matches how LicenseManager writes the
        /// activation date. A malformed date string throws FormatException from DateTime.Parse, and
        /// optional values absent from the license stay null.
        /// </summary>
        public VallalinLicense(Standard.Licensing.License license, IVallalinVersionProvider versionProvider)
        {
            _license = license;
            _versionProvider = versionProvider;

            if (license.ProductFeatures != null)
                Features = new ReadOnlyDictionary<string, string>(license.ProductFeatures.GetAll());

            if (license.AdditionalAttributes != null)
                Attributes = new ReadOnlyDictionary<string, string>(license.AdditionalAttributes.GetAll());

            if (Features.ContainsKey(LicenseFeatures.LicenseId)) {
                Id = _license.ProductFeatures.Get(LicenseFeatures.LicenseId);
            }

            if (Features.ContainsKey(LicenseFeatures.LicenseFileId))
                FileId = _license.ProductFeatures.Get(LicenseFeatures.LicenseFileId);

            if (Features.ContainsKey(LicenseFeatures.ExpirationDate))
                ExpirationDateUtc = DateTime.Parse(_license.ProductFeatures.Get(LicenseFeatures.ExpirationDate), CultureInfo.InvariantCulture);

            if (Features.ContainsKey(LicenseFeatures.SupportExpirationDate))
                SupportExpirationDateUtc = DateTime.Parse(_license.ProductFeatures.Get(LicenseFeatures.SupportExpirationDate), CultureInfo.InvariantCulture);

            if (Attributes.ContainsKey(LicenseAttributes.ActivationDate))
                ActivationDate = DateTime.Parse(_license.AdditionalAttributes.Get(LicenseAttributes.ActivationDate), CultureInfo.InvariantCulture);
        }

        public string Id { get; }

        public string FileId { get; }

        public DateTime? ExpirationDateUtc { get; }

        public DateTime? SupportExpirationDateUtc { get; }

        public DateTime? ActivationDate { get; set; }

        public IReadOnlyDictionary<string, string> Features { get; }

        public IReadOnlyDictionary<string, string> Attributes { get; }

        /// <summary>
        /// Passes only when the license has no ActivationDate attribute. LicenseManager.TryActivate
        /// refuses activation whenever the result's Errors list is not empty.
        /// </summary>
        public async Task<LicenseValidationResult> ValidateAsNotActivated()
        {
            // ToList runs the whole chain once, so both message lists below come from the same set
            // of failures.
            var result = (await CreateValidationChain().ConfigureAwait(false))
                .And()
                .AssertThat(
                    license => !_license.AdditionalAttributes.Contains(LicenseAttributes.ActivationDate),
                    new GeneralValidationFailure {
                        Message = "Лицензия уже активирована"
                    })
                .AssertValidLicense().ToList();

            // Example: a license with major version 4, checked while the product runs version 5,
            // gives a VersionValidationFailure whose message appears in the first list but not in
            // the second.
            return new LicenseValidationResult(result.Select(x => x.Message).ToList(),
                result.Where(x => x.GetType() != typeof(VersionValidationFailure)).Select(x => x.Message).ToList());
        }

        /// <summary>
        /// Mirrors ValidateAsNotActivated but fails when the ActivationDate attribute is missing.
        /// </summary>
        public async Task<LicenseValidationResult> ValidateAsActivated()
        {
            var result = (await CreateValidationChain().ConfigureAwait(false))
                .And()
                .AssertThat(
                    license => _license.AdditionalAttributes.Contains(LicenseAttributes.ActivationDate),
                    new GeneralValidationFailure {
                        Message = "В лицензии отсутствует информация об активации"
                    })
                .AssertValidLicense().ToList();

            return new LicenseValidationResult(result.Select(x => x.Message).ToList(),
                result.Where(x => x.GetType() != typeof(VersionValidationFailure)).Select(x => x.Message).ToList());
        }

        public override string ToString()
        {
            return _license.ToString();
        }


        /// <summary>
        /// Both version strings are read once, before any assertion runs, and the assertions
        /// compare them as text. A product version of 5.2.1 gives "5", which matches a MajorVersion
        /// feature of "5" but not "05".
        /// </summary>
        private async Task<Standard.Licensing.Validation.IValidationChain> CreateValidationChain()
        {
            var vallalinVersion = (await _versionProvider.GetVersion().ConfigureAwait(false)).Major.ToString();
            var licenseVersion = _license.ProductFeatures.Get(LicenseFeatures.MajorVersion);

            // The signature is checked with the public key taken from the license's own
            // attributes, which CreateLicense stored there when signing. The ProductId feature
            // must equal ScannerLicenseProductId.
            var c = _license.Validate()
                .AssertThat(
                    license => _license.ProductFeatures.Contains(LicenseFeatures.SerialNumber),
                    new GeneralValidationFailure {
                        Message = "В лицензии отсутствует информация о серийных кодах агентов"
                    })
                .And()
                .AssertThat(
                    license => _license.ProductFeatures.Contains(LicenseFeatures.LicenseId),
                    new GeneralValidationFailure {
                        Message = "В лицензии отсутствует информация об идентификаторе лицензии"
                    })
                .And()

                .AssertThat(
                    license => _license.AdditionalAttributes.Contains(LicenseAttributes.LicensePublicKey),
                    new GeneralValidationFailure {
                        Message = "В лицензии отсутствует информация о публичном ключе"
                    })
                .And()
                .Signature(_license.AdditionalAttributes.Get(LicenseAttributes.LicensePublicKey))
                .And()

                .AssertThat(
                    license => _license.ProductFeatures.Contains(LicenseFeatures.ProductId),
                    new GeneralValidationFailure {
                        Message = "В лицензии отсутствует информация о Product ID"
                    })
                .And()

                .AssertThat(
                    license => _license.ProductFeatures.Get(LicenseFeatures.ProductId) == ScannerLicenseProductId,
                    new GeneralValidationFailure {
                        Message = "Product ID лицензии не подходит для СМД ARM"
                    })
                .And()

                .AssertThat(
                    license => _license.ProductFeatures.Contains(LicenseFeatures.MajorVersion),
                    new GeneralValidationFailure {
                        Message = "В лицензии отсутствует информация о major версии продукта"
                    })

                .And()
                .AssertThat(
                    license => licenseVersion == vallalinVersion,
                    new VersionValidationFailure {
                        Message = $"Major версия лицензии {licenseVersion} не совпадает с Major версией СМД {vallalinVersion}"
                    })
                .And()
                .AssertThat(
                    license => _license.ProductFeatures.Contains(LicenseFeatures.DeviceCount),
                    new GeneralValidationFailure {
                        Message = "В лицензии отсутствует информация о количестве устройств"
                    })
                .And()
                .AssertThat(
                    license => _license.ProductFeatures.Contains(LicenseFeatures.SupportLevel),
                    new GeneralValidationFailure {
                        Message = "В лицензии отсутствует информация об уровне техподдержки"
                    })
                .And()
                .AssertThat(
                    license => _license.ProductFeatures.Contains(LicenseFeatures.SupportExpirationDate),
                    new GeneralValidationFailure {
                        Message = "В лицензии отсутствует информация о сроке техподдержки"
                    });

            // A license without an ExpirationDate feature never gets an expiry check. A license
            // with one fails once the current UTC time reaches that date.
            if (ExpirationDateUtc.HasValue)
            {
                c.And()
                    .AssertThat(
                        license => ExpirationDateUtc > DateTime.UtcNow,
                        new LicenseExpiredValidationFailure {
                            Message = "Время действия лицензии истекло"
                        });
            }

            return c;
        }

        private readonly Standard.Licensing.License _license;
        private readonly IVallalinVersionProvider _versionProvider;
        /// <summary>
        /// Product id a license must carry to pass CreateValidationChain.
        /// </summary>
        private const string ScannerLicenseProductId = "2";
    }
}
