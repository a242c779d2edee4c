/*
 * Exposes a license's id, optional expiry and support-expiry times in UTC, and string-keyed
 * features and attributes, with separate validation for the not-activated and activated states.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Vallalin.Common.Licensing;

namespace Vallalin.SharedLogic.Licensing;

public interface ILicense
{
    string Id { get; }
    DateTime? ExpirationDateUtc { get; }
    DateTime? SupportExpirationDateUtc { get; }
    IReadOnlyDictionary<string, string> Features { get; }
    IReadOnlyDictionary<string, string> Attributes { get; }

    Task<LicenseValidationResult> ValidateAsNotActivated();
    Task<LicenseValidationResult> ValidateAsActivated();
}
