/*
 * Checks a server certificate setup given three file paths and returns every problem found as
 * ValidationError values, or an empty list when all checks pass. Missing files end validation
 * early. Otherwise the certificate, the certificate-key pair and the CA bundle are each loaded,
 * and any exception becomes an error. Finally, the certificate subject's common name is compared
 * with the given domain.
 */
using Vallalin.Common.ApiModels.ServerCertificate;

namespace Vallalin.SharedLogic.ServerCertificate;

public class Validator
{
    public async Task<IReadOnlyCollection<ValidationError>> ValidateAsync(string certificatePath,
                                                                          string privateKeyPath,
                                                                          string caBundlePath,
                                                                          string domain = null,
                                                                          CancellationToken cancellationToken = default)
    {
        List<ValidationError> errors = new List<ValidationError>();
        
        #region Проверка файлов

        if (certificatePath == null || !File.Exists(certificatePath))
        {
            errors.Add(ValidationError.CertificateFileNotFound);
        }

        if (privateKeyPath == null || !File.Exists(privateKeyPath))
        {
            errors.Add(ValidationError.PrivateKeyFileNotFound);
        }

        if (caBundlePath == null || !File.Exists(caBundlePath))
        {
            errors.Add(ValidationError.CaBundleFileNotFound);
        }
        
        // The method returns here because every load step below reads these files. All three
        // missing-file errors can appear together.
        if (errors.Any())
            return errors;

        #endregion

        #region Проверка валидности

        System.Security.Cryptography.X509Certificates.X509Certificate2 certificate = null;

        try
        {
            // Any exception while loading counts as an invalid file. certificate then stays null,
            // which also skips the domain check.
            certificate = new System.Security.Cryptography.X509Certificates.X509Certificate2(certificatePath);
        }
        catch
        {
            errors.Add(ValidationError.InvalidCertificateFile);
        }
        
        try
        {
            // The pair check is skipped when the certificate itself is unreadable, so one bad file
            // does not also report a mismatch.
            if (!errors.Any(e => e == ValidationError.InvalidCertificateFile))
                await CertificateHelper.LoadPemCertificateFromFileAsync(certificatePath, privateKeyPath);
        }
        catch
        {
            errors.Add(ValidationError.InvalidMatchPairCertificateAndPrivateKeyFiles);
        }

        try
        {
            // This check runs whatever the earlier results were, so an invalid certificate and an
            // invalid bundle can both be reported.
            await CertificateHelper.LoadPemCertificateBundleFromFileAsync(caBundlePath);
        }
        catch
        {
            errors.Add(ValidationError.InvalidCaBundleFile);
        }
        
        #endregion
        
        #region Проверка соответстия доменного имени
        
        //Проверка соответстия доменного имени
        if (domain != null && certificate != null)
        {
            Common.ApiModels.ServerCertificate.DistinguishedName dn =
                CertificateHelper.ParseDistinguishedName(certificate.Subject);
            
            string dnCommonName = dn.CommonName;

            // The comparison ignores case: "Example.com" against "example.com" gives 0, so no
            // error is added. A null common name compares unequal to any domain and adds the
            // error.
            if (string.Compare(domain, dnCommonName, true) != 0)
            {
                errors.Add(ValidationError.NotMatchCommonSurname);
            }
        }
        #endregion
        return errors;
    }
}
