namespace Vallalin.Common.ApiModels.ServerCertificate
{
    /// <summary>
    /// What is wrong with an uploaded certificate, key or CA bundle.
    /// </summary>
    public enum ValidationError
    {
        CertificateFileNotFound,
        PrivateKeyFileNotFound,
        CaBundleFileNotFound,
        InvalidCertificateFile,
        InvalidCaBundleFile,
        InvalidMatchPairCertificateAndPrivateKeyFiles,
        CertNotFound,
        KeyNotFound,
        ChainNotFound,
        NotMatchCommonSurname,
        ErrorDuringSNACheck
    }
}
