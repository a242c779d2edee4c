/*
 * Handles the server certificate in two steps: the certificate, private key and CA bundle files
 * are uploaded and validated first, then installation runs with a string token and records the
 * user and their IP address.
 */
using System.Threading;
using System.Threading.Tasks;
using Vallalin.Common.ApiModels.ServerCertificate;
using Vallalin.Common.ApiModels.User;
using Vallalin.Common.IO;

namespace Vallalin.SharedLogic.ServerCertificate;

public interface IServerCertificateService
{
    Task<CertificateValidationResult> UploadAndValidateAsync(VallalinStreamFile certificate, VallalinStreamFile privateKey, VallalinStreamFile caBundle, CancellationToken cancellationToken = default);
    Task InstallAsync(string token, UserModel user, string userIpAddress, CancellationToken cancellationToken = default);
    /// <summary>
    /// The return type is nullable, so callers must handle a missing certificate.
    /// </summary>
    Task<Certificate?> LoadInstalledAsync(CancellationToken cancellationToken = default);
}
