namespace Vallalin.Common.Cryptography;

/// <summary>
/// Encrypts licence files.
/// </summary>
public interface ILicenseEncryptor : IEncryptor
{
}
