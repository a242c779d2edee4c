namespace Vallalin.Common.Cryptography;

/// <summary>
/// Decrypts the support token.
/// </summary>
public interface ISupportTokenEncryptor : IEncryptor
{
}
