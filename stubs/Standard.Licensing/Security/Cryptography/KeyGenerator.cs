// Replacement for Standard.Licensing.Security.Cryptography.KeyGenerator and KeyPair (the
// Standard.Licensing package is not served here): an ECDSA P-256 key pair; the private key is
// PKCS#8 encrypted with the pass phrase (AES-256-CBC, PBKDF2-SHA256), the public key is
// SubjectPublicKeyInfo, both as base64 text.
using System.Security.Cryptography;

namespace Standard.Licensing.Security.Cryptography
{
    public class KeyGenerator
    {
        public KeyPair GenerateKeyPair() => new KeyPair(ECDsa.Create(ECCurve.NamedCurves.nistP256));
    }

    public class KeyPair
    {
        private readonly ECDsa _key;

        internal KeyPair(ECDsa key) => _key = key;

        public string ToEncryptedPrivateKeyString(string passPhrase) =>
            Convert.ToBase64String(_key.ExportEncryptedPkcs8PrivateKey(passPhrase,
                new PbeParameters(PbeEncryptionAlgorithm.Aes256Cbc, HashAlgorithmName.SHA256, 100_000)));

        public string ToPublicKeyString() => Convert.ToBase64String(_key.ExportSubjectPublicKeyInfo());
    }
}
