/*
 * An IValidationFailure from Standard.Licensing whose Message and HowToResolve can both be set.
 */
using Standard.Licensing.Validation;

namespace Vallalin.Common.Licensing.ValidationFailures;

public class VersionValidationFailure : IValidationFailure
{
    /// <inheritdoc />
    public string Message { get; set; }

    /// <inheritdoc />
    public string HowToResolve { get; set; }
}
