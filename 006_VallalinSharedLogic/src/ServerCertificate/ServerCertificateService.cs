/*
 * Stages an uploaded certificate, private key and CA bundle on disk, validates them, and later
 * installs them by token. UploadAndValidateAsync writes the three streams into a fresh GUID-named
 * folder under the upload folder. When validation passes, it writes a metadata file listing their
 * paths and returns the GUID as the token. InstallAsync takes that token back, rereads and
 * revalidates the files, notifies users and schedules the installation in the background; that
 * step records a system event and removes the folder. LoadInstalledAsync describes the certificate
 * currently installed.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Threading;
using System.Threading.Tasks;
using Apache2;
using Vallalin.Common.ApiModels;
using Vallalin.Common.ApiModels.ServerCertificate;
using Vallalin.Common.ApiModels.User;
using Vallalin.Common.Exceptions;
using Vallalin.Common.IO;
using Vallalin.Dal.TextTemplates.SystemEvents;
using Vallalin.SharedLogic.Services;
using Vallalin.SharedLogic.SystemEvent;
using log4net;

namespace Vallalin.SharedLogic.ServerCertificate
{
    class ServerCertificateService : IServerCertificateService
    {
        private readonly ILog _log = LogManager.GetLogger(typeof(ServerCertificateService));
        private readonly Validator _validator = new Validator();
        private readonly VallalinSsl _vallalinSsl = new VallalinSsl();
        
        private readonly SystemEventProcessor _systemEventProcessor;
        private readonly SystemEventMessageBuilder _systemEventMessageBuilder;
        private readonly IUserNotifier _userNotifier;
        private readonly VirtualHost _virtualHost = new VirtualHost();
        /// <summary>
        /// Wait between InstallAsync returning and the background installation starting.
        /// </summary>
        private readonly TimeSpan SERVER_CERTIFICATE_INSTALLATION_DELAY = TimeSpan.FromSeconds(1);

        /// <summary>
        /// Relative path, so staging folders are created under the process's current directory.
        /// </summary>
        private const string CERTIFICATE_UPLOAD_FOLDER = "uploaded-certificates";
        private const string METADATA_FILE = "metadata";

        private const string SERVER_CERTIFICATE_INSTALLATION_USER_NOTIFICATION_TYPE = "server-certification-installation"; 
        
        public ServerCertificateService(IUserNotifier userNotifier, SystemEventProcessor systemEventProcessor, SystemEventMessageBuilder systemEventMessageBuilder)
        {
            // Makes sure the staging root exists before any upload writes into it.
            DirectoryEx.CreateIfNotExists(CERTIFICATE_UPLOAD_FOLDER);
            _userNotifier = userNotifier;
            _systemEventProcessor = systemEventProcessor;
            _systemEventMessageBuilder = systemEventMessageBuilder;
        }

        /// <summary>
        /// Returns early, before touching the disk, with one error for each missing file. On
        /// success the result carries the token plus any remaining errors, which at that point can
        /// only be ErrorDuringSNACheck.
        /// </summary>
        public async Task<CertificateValidationResult> UploadAndValidateAsync(
            VallalinStreamFile certificate,
            VallalinStreamFile privateKey,
            VallalinStreamFile caBundle,
            CancellationToken cancellationToken = default)
        {
            IReadOnlyCollection<ValidationError> errors = CheckFiles(certificate, privateKey, caBundle);

            if (errors.Any())
            {
                return new CertificateValidationResult(errors);
            }

            string token = Guid.NewGuid().ToString();
            string folder = Path.Combine(CERTIFICATE_UPLOAD_FOLDER, token);
            
            Directory.CreateDirectory(folder);
            
            // Path.GetFileName drops any directory part of the client-supplied name, so each file
            // lands directly in the token folder.
            string certificatePath = Path.Combine(folder, Path.GetFileName(certificate.FileName));
            string privateKeyPath = Path.Combine(folder, Path.GetFileName(privateKey.FileName));
            string caBundlePath = Path.Combine(folder, Path.GetFileName(caBundle.FileName));

            using (var stream = File.Create(certificatePath))
            {
                await certificate.Content.CopyToAsync(stream);
            }
            
            using (var stream = File.Create(privateKeyPath))
            {
                await privateKey.Content.CopyToAsync(stream);
            }
            
            using (var stream = File.Create(caBundlePath))
            {
                await caBundle.Content.CopyToAsync(stream);
            }
            
            _log.Info($"Server certificate is uploaded to folder '{folder}'.");
            
            string serverName = await _virtualHost.GetServerNameAsync(cancellationToken);

            if (serverName is null)
            {
                return new CertificateValidationResult(new[] {ValidationError.ErrorDuringSNACheck});
            }

            errors = await _validator.ValidateAsync(certificatePath, privateKeyPath, caBundlePath, serverName);

            // ErrorDuringSNACheck alone does not reject the upload. Any other error deletes the
            // staged folder, so no token is issued for invalid files.
            if (errors.Any(e => e != ValidationError.ErrorDuringSNACheck))
            {
                _log.Info($"Server certificate is invalid. Deleting a folder '{folder}'.");
                Directory.Delete(folder, recursive: true);
                return new CertificateValidationResult(errors);
            }

            string metadataPath = Path.Combine(folder, METADATA_FILE);
            // InstallAsync finds the three files only through this file, and it reads the lines in
            // this same order: certificate, key, bundle.
            await File.WriteAllLinesAsync(metadataPath, new[] {certificatePath, privateKeyPath, caBundlePath}, cancellationToken);
            
            return new CertificateValidationResult(token, errors);
        }

        /// <summary>
        /// Every failure throws VallalinBadRequestException with the same user message, while the
        /// log records the specific cause. The method returns once installation is scheduled, not
        /// when it finishes.
        /// </summary>
        public async Task InstallAsync(string token, UserModel user, string userIpAddress, CancellationToken cancellationToken = default)
        {
            if (token == null)
            {
                throw new ArgumentNullException(nameof(token));
            }

            string userErrorMessage = $"Файлы сертификата для токена '{token}' не найдены.";

            // Only the hyphenated 36-character GUID form ('D') is accepted, so the token can only
            // name a single folder directly under the upload folder.
            if (!Guid.TryParseExact(token, "D", out _))
            {
                _log.Error($"Certificate files for token '{token}' not found. Token has an invalid format.");
                throw new VallalinBadRequestException(userErrorMessage);
            }

            string folder = Path.Combine(CERTIFICATE_UPLOAD_FOLDER, token);

            if (!Directory.Exists(folder))
            {
                _log.Error($"Certificate files for token '{token}' not found. Directory '{folder}' does not exist.");
                throw new VallalinBadRequestException(userErrorMessage);
            }
            
            string metadataPath = Path.Combine(folder, METADATA_FILE);

            if (!File.Exists(metadataPath))
            {
                _log.Error($"Metadata for token '{token}' not found. File '{metadataPath}' does not exist.");
                throw new VallalinBadRequestException(userErrorMessage);
            }

            string[] data = await File.ReadAllLinesAsync(metadataPath, cancellationToken);

            if (data.Length != 3)
            {
                _log.Error($"Metadata for token '{token}' is incorrect. File '{metadataPath}' contains '{data.Length}' lines but must contains 3 lines.");
                throw new VallalinBadRequestException(userErrorMessage);
            }

            string certificatePath = data[0];
            string privateKeyPath = data[1];
            string caBundlePath = data[2];

            if (!File.Exists(certificatePath))
            {
                _log.Error($"Metadata for token '{token}' is incorrect. File '{certificatePath}' does not exist.");
                throw new VallalinBadRequestException(userErrorMessage);
            }

            if (!File.Exists(privateKeyPath))
            {
                _log.Error($"Metadata for token '{token}' is incorrect. File '{privateKeyPath}' does not exist.");
                throw new VallalinBadRequestException(userErrorMessage);
            }

            if (!File.Exists(caBundlePath))
            {
                _log.Error($"Metadata for token '{token}' is incorrect. File '{caBundlePath}' does not exist.");
                throw new VallalinBadRequestException(userErrorMessage);
            }

            // Revalidates the staged files. Here the server name is passed as null, unlike at
            // upload, where the virtual host's name was used.
            IReadOnlyCollection<ValidationError> errors = await _validator.ValidateAsync(certificatePath, privateKeyPath, caBundlePath, null);

            if (errors.Any())
            {
                string err = string.Join(",", errors);
                _log.Error($"Certificate files for token '{token}' is invalid. Errors - {err}.");
                throw new VallalinBadRequestException(userErrorMessage);
            }

            // Users are notified before installation starts, while the delay below is still
            // running.
            await _userNotifier.NotifyAll(
                new UserNotification(SERVER_CERTIFICATE_INSTALLATION_USER_NOTIFICATION_TYPE, null));

            // StartNew with an async lambda returns a task wrapping the inner task, and it is
            // discarded. Exceptions from the installation therefore never reach this caller, and
            // the cancellation token can only stop the start, not the installation itself.
            _ = Task.Factory.StartNew(async () =>
            {
                // Гарантированно даем возможность обратиться к странице сертификатов
                await Task.Delay(SERVER_CERTIFICATE_INSTALLATION_DELAY);
                await InstallInternalAsync(user, userIpAddress, folder, certificatePath, privateKeyPath, caBundlePath);
            }, cancellationToken);
        }

        /// <summary>
        /// The order matters: the system event reads the certificate file from the staging folder,
        /// so the folder is deleted last.
        /// </summary>
        private async Task InstallInternalAsync(UserModel user, string userIpAddress, string folder, string certificatePath, string privateKeyPath, string caBundlePath)
        {
            await _vallalinSsl.InstallCertificateAsync(certificatePath, privateKeyPath, caBundlePath);
            await LogEventToSysLog(user, userIpAddress, certificatePath);
            Directory.Delete(folder, recursive: true);
        }

        /// <summary>
        /// Returns null when no installed path is known or the file is missing. Dates are converted
        /// to UTC, and the thumbprints are hex strings of the certificate's SHA-1 and SHA-256
        /// hashes.
        /// </summary>
        public async Task<Certificate> LoadInstalledAsync(CancellationToken cancellationToken = default)
        {
            string certificatePath = await _vallalinSsl.GetInstalledCertificatePathAsync(cancellationToken);

            if (certificatePath is null || !File.Exists(certificatePath))
            {
                return null;
            }

            var certificate = new X509Certificate2(certificatePath);

            var model = new Certificate
            {
                Issuer = CertificateHelper.ParseDistinguishedName(certificate.Issuer),
                Subject = CertificateHelper.ParseDistinguishedName(certificate.Subject),
                IssueDateUtc = certificate.NotBefore.ToUniversalTime(),
                ExpirationDateUtc = certificate.NotAfter.ToUniversalTime(),
                Thumbprints = new Dictionary<string, string>
                {
                    {"sha1", certificate.GetCertHashString(HashAlgorithmName.SHA1)},
                    {"sha256", certificate.GetCertHashString(HashAlgorithmName.SHA256)}
                }
            };

            return model;
        }

        /// <summary>
        /// Formats the certificate's local-time NotBefore and NotAfter as dd.MM.yyyy and fills the
        /// {domain}, {issueDate} and {expirationDate} placeholders. Domain is the subject CN, or
        /// null when the subject has none.
        /// </summary>
        private async Task LogEventToSysLog(UserModel user, string userIpAddress, string certificatePath)
        {
            var certificate = new X509Certificate2(certificatePath);

            var domain = CertificateHelper.ParseDistinguishedName(certificate.Subject)?.CommonName;
            var issueDate = certificate.NotBefore.ToString("dd.MM.yyyy");
            var expirationDate = certificate.NotAfter.ToString("dd.MM.yyyy");

            var message = _systemEventMessageBuilder.Build(
                Common.Enums.SystemEventCode.ServerCertificateInstalled,
                nameParameters: null,
                new Dictionary<string, string>
                {
                    {"{domain}", domain},
                    {"{issueDate}", issueDate},
                    {"{expirationDate}", expirationDate}
                });
            await _systemEventProcessor.Process(
                    Common.Enums.SystemEventCode.ServerCertificateInstalled,
                    message.Name,
                    message.Description,
                    Common.Enums.SystemEventSeverity.Info,
                    user.Id,
                    userIpAddress)
                .ConfigureAwait(false);
        }
        
        /// <summary>
        /// Adds one error per missing file so all three can be reported at once. An empty list
        /// means every file was supplied.
        /// </summary>
        private List<ValidationError> CheckFiles(VallalinStreamFile certificate, VallalinStreamFile privateKey, VallalinStreamFile caBundle)
        {
            List<ValidationError> errors = new List<ValidationError>();

            if (certificate is null)
            {
                errors.Add(ValidationError.CertNotFound);
            }

            if (privateKey is null)
            {
                errors.Add(ValidationError.KeyNotFound);
            }

            if (caBundle is null)
            {
                errors.Add(ValidationError.ChainNotFound);
            }
            
            return errors;
        }
    }
}
