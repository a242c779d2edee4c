/*
 * Holds the outcome of a licence check as two error lists, Errors and ErrorsExceptVersionMatching,
 * both passed in as given.
 */
using System.Collections.Generic;

namespace Vallalin.Common.Licensing;

/// <summary>
/// Результат проверки лицензии.
/// </summary>
public class LicenseValidationResult
{
    public LicenseValidationResult(IEnumerable<string> errors, IEnumerable<string> errorsExceptVersionMatching)
    {
        Errors = errors;
        ErrorsExceptVersionMatching = errorsExceptVersionMatching;
    }

    /// <summary>
    /// Ошибки проверки.
    /// </summary>
    public IEnumerable<string> Errors { get; }

    /// <summary>
    /// Filled by the caller; this class does not derive it from Errors.
    /// </summary>
    public IEnumerable<string> ErrorsExceptVersionMatching { get; }
}
