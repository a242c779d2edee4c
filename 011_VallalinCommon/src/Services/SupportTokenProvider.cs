/*
 * Supplies a support token that is stored only in encrypted form and decrypted through the
 * injected ISupportTokenEncryptor.
 */
using Vallalin.Common.Cryptography;

namespace Vallalin.Common.Services
{
    internal class SupportTokenProvider : ISupportTokenProvider
    {
        private const string SUPPORT_TOKEN_ENCRYPTED =
            "9gjoAJi+7dVCRdjGDfncixRe+klnJVBgPo67dcLH2vbQ+EQQh9ubW2UL4fZW4RCiESF58e8xptc49Tw/QgVSXmGLlFme1PuXZ6+fN7mfB2825UJ6gwkBsQWoVjQAMo6zbatSdVruwSkJxZ/yaKF39PDEaC+FgJEKAutaPVwgFdh2KGTvf2NiWNpS7tzEQQWF";

        private readonly ISupportTokenEncryptor _encryptor;

        public SupportTokenProvider(ISupportTokenEncryptor encryptor)
        {
            _encryptor = encryptor;
        }

        /// <summary>
        /// Decrypts on every call, and the plain token is never kept in a field.
        /// </summary>
        public string Get()
        {
            return _encryptor.Decrypt(SUPPORT_TOKEN_ENCRYPTED);
        }
    }
}
