/*
 * A loaded license with ids, optional expiry dates, and string maps of attributes and features.
 * Only ActivationDate is settable, and two async checks validate the license as not activated or
 * as activated.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace Vallalin.Common.Licensing;

public interface ILicense
{
    string Id { get; }
    string FileId { get; }
    DateTime? ExpirationDateUtc { get; }
    DateTime? SupportExpirationDateUtc { get; }
    IReadOnlyDictionary<string, string> Attributes { get; }
    IReadOnlyDictionary<string, string> Features { get; }
    DateTime? ActivationDate { get; set; }
    Task<LicenseValidationResult> ValidateAsNotActivated();
    Task<LicenseValidationResult> ValidateAsActivated();
}
