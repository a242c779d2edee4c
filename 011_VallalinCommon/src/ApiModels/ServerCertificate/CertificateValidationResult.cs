using System.Collections.Generic;

namespace Vallalin.Common.ApiModels.ServerCertificate
{
    /// <summary>
    /// Outcome of a certificate upload: the token to install it with (null when rejected) and the
    /// errors found.
    /// </summary>
    public class CertificateValidationResult
    {
        public string Token { get; }
        public IReadOnlyCollection<ValidationError> Errors { get; }

        public CertificateValidationResult(IReadOnlyCollection<ValidationError> errors) : this(null, errors)
        {
        }

        public CertificateValidationResult(string token, IReadOnlyCollection<ValidationError> errors)
        {
            Token = token;
            Errors = errors;
        }
    }
}
