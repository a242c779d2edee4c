/*
 * Wraps a Standard.Licensing License as an ILicense. The constructor exposes its product features
 * and additional attributes as read-only dictionaries and parses the expiration dates and the Id
 * from the features. Both validation methods start from one shared chain covering required keys,
 * signature, product id, major version and optional expiry. Each then adds a check on whether the
 * activation date attribute is present and turns the resulting failures into a
 * LicenseValidationResult of messages. The app's major version is fetched from the injected
 * provider each time a chain is built.
 */
using Vallalin.Common.Licensing;
using Vallalin.Common.Licensing.ValidationFailures;
using Vallalin.SharedLogic.AppVersion;
using Standard.Licensing;
using Standard.Licensing.Validation;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;

namespace Vallalin.SharedLogic.Licensing;

internal class VallalinLicense : ILicense
{
    private readonly License _license;
    private readonly IVallalinVersionProvider _versionProvider;

    public VallalinLicense(License license, IVallalinVersionProvider versionProvider)
    {
        _license = license;
        _versionProvider = versionProvider;
        
        Features = new ReadOnlyDictionary<string, string>(license.ProductFeatures.GetAll());
        Attributes = new ReadOnlyDictionary<string, string>(license.AdditionalAttributes.GetAll());

        // Dates are parsed with the invariant culture. A missing feature leaves the property null,
        // and a malformed date throws from the constructor.
        if (Features.ContainsKey(LicenseFeatures.ExpirationDate))
        {
            ExpirationDateUtc = DateTime.Parse(_license.ProductFeatures.Get(LicenseFeatures.ExpirationDate),
                CultureInfo.InvariantCulture);
        }

        if (Features.ContainsKey(LicenseFeatures.SupportExpirationDate))
        {
            SupportExpirationDateUtc = DateTime.Parse(_license.ProductFeatures.Get(LicenseFeatures.SupportExpirationDate),
                CultureInfo.InvariantCulture);
        }

        if (Features.ContainsKey(LicenseFeatures.LicenseId))
        {
            Id = _license.ProductFeatures.Get(LicenseFeatures.LicenseId);
        }
    }

    public string Id { get; }
    public DateTime? ExpirationDateUtc { get; }
    public DateTime? SupportExpirationDateUtc { get; }
    public IReadOnlyDictionary<string, string> Features { get; }
    public IReadOnlyDictionary<string, string> Attributes { get; }

    /// <summary>
    /// Passes only for a license that has no activation date attribute yet and that passes every
    /// check in the shared chain.
    /// </summary>
    public async Task<LicenseValidationResult> ValidateAsNotActivated()
    {
        var validationChain = await CreateValidationChain().ConfigureAwait(false);

        var validationFailures = validationChain
            .And()
            .AssertThat(license => !_license.AdditionalAttributes.Contains(LicenseAttributes.ActivationDate), new GeneralValidationFailure
            {
                Message = "Лицензия уже активирована",
            })
            .AssertValidLicense()
            .ToList();

        // The first list holds every failure message. The second leaves out
        // VersionValidationFailure, so a major-version mismatch appears only in the first list.
        return new LicenseValidationResult
        (
            validationFailures
                .Select(x => x.Message)
                .ToList(),
            validationFailures
                .Where(x => x.GetType() != typeof (VersionValidationFailure))
                .Select(x => x.Message)
                .ToList()
        );
    }

    /// <summary>
    /// Mirror of ValidateAsNotActivated: here the activation date attribute must be present.
    /// </summary>
    public async Task<LicenseValidationResult> ValidateAsActivated()
    {
        var validationChain = await CreateValidationChain().ConfigureAwait(false);

        var validationFailures = validationChain
            .And()
            .AssertThat(license => _license.AdditionalAttributes.Contains(LicenseAttributes.ActivationDate), new GeneralValidationFailure
            {
                Message = "В лицензии отсутствует информация об активации",
            })
            .AssertValidLicense()
            .ToList();
        
        return new LicenseValidationResult
        (
            validationFailures
                .Select(x => x.Message)
                .ToList(),
            validationFailures
                .Where(x => x.GetType() != typeof (VersionValidationFailure))
                .Select(x => x.Message)
                .ToList()
        );
    }

    public override string ToString()
    {
        return _license.ToString()!;
    }

    private async Task<IValidationChain> CreateValidationChain()
    {
        // Major versions are compared as strings. An app version of 3.2.1 gives "3", which must
        // equal the license's MajorVersion feature exactly.
        var vallalinVersion = (await _versionProvider.GetVersion().ConfigureAwait(false)).Major.ToString();
        var licenseVersion = _license.ProductFeatures.Get(LicenseFeatures.MajorVersion);

        // The signature is checked against the public key carried in the license's own attributes,
        // and the product id feature must be the string "1".
        var validationChain = _license
            .Validate()
            .AssertThat(license => _license.ProductFeatures.Contains(LicenseFeatures.LicenseId), new GeneralValidationFailure
            {
                Message = "В лицензии отсутствует информация об идентификаторе лицензии",
            })
            .And()
            .AssertThat(license => _license.AdditionalAttributes.Contains(LicenseAttributes.LicensePublicKey), new GeneralValidationFailure
            {
                Message = "В лицензии отсутствует информация о публичном ключе",
            })
            .And()
            .Signature(_license.AdditionalAttributes.Get(LicenseAttributes.LicensePublicKey))
            .And()
            .AssertThat(license => _license.ProductFeatures.Contains(LicenseFeatures.ProductId), new GeneralValidationFailure
            {
                Message = "В лицензии отсутствует информация о Product ID",
            })
            .And()
            .AssertThat(license => _license.ProductFeatures.Get(LicenseFeatures.ProductId) == "1", new GeneralValidationFailure
            {
                Message = "Product ID лицензии не подходит для СМД",
            })
            .And()
            .AssertThat(license => _license.ProductFeatures.Contains(LicenseFeatures.MajorVersion), new GeneralValidationFailure
            {
                Message = "В лицензии отсутствует информация о major версии продукта",
            })
            .And()
            .AssertThat(license => licenseVersion == vallalinVersion, new VersionValidationFailure
            {
                Message = $"Major версия лицензии {licenseVersion} не совпадает с Major версией СМД {vallalinVersion}"
            })
            .And()
            .AssertThat(license => _license.ProductFeatures.Contains(LicenseFeatures.DeviceCount), new GeneralValidationFailure
            {
                Message = "В лицензии отсутствует информация о количестве устройств",
            })
            .And()
            .AssertThat(license => _license.ProductFeatures.Contains(LicenseFeatures.SupportLevel), new GeneralValidationFailure
            {
                Message = "В лицензии отсутствует информация об уровне техподдержки",
            })
            .And()
            .AssertThat(license => _license.ProductFeatures.Contains(LicenseFeatures.SupportExpirationDate), new GeneralValidationFailure
            {
                Message = "В лицензии отсутствует информация о сроке техподдержки",
            });

        // The expiry check joins the same chain only when an expiration date exists, so a license
        // without one never fails as expired. The date is compared with the UTC time at the moment
        // the chain is evaluated.
        if (ExpirationDateUtc.HasValue)
        {
            validationChain
                .And()
                .AssertThat(license => ExpirationDateUtc > DateTime.UtcNow, new LicenseExpiredValidationFailure
                {
                    Message = "Время действия лицензии истекло"
                });
        }

        return validationChain;
    }
}
