/*
 * Encrypts and decrypts strings and byte arrays with AES, using a key built once in the
 * constructor and the Iv property. Each method creates its own transform and runs the input
 * through ExecuteAlgorithm; the string methods wrap that with UTF-8 and Base64 conversion.
 */
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;

namespace Vallalin.Common.Cryptography
{
    internal class AesEncryptor : IEncryptor
    {
        /// <summary>
        /// 32 bytes makes a 256-bit AES key, equal to four 8-byte key parts.
        /// </summary>
        protected const int CRYPTO_KEY_LENGTH_IN_BYTES = 32;
        protected const int BLOCK_SIZE_IN_BYTES = 16;
        private readonly Aes _aes;

        /// <summary>
        /// Virtual and read in the constructor, so a subclass override changes the key; each access
        /// returns a fresh array.
        /// </summary>
        protected virtual byte[] CryptoKey1 => new byte[]
        {
            0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00
        };

        protected virtual byte[] CryptoKey2 => new byte[]
        {
            0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00
        };

        protected virtual byte[] CryptoKey3 => new byte[]
        {
            0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00
        };

        protected virtual byte[] CryptoKey4 => new byte[]
        {
            0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00
        };

        /// <summary>
        /// 16 bytes is one AES block; Decrypt must use the same Iv that Encrypt used.
        /// </summary>
        protected virtual byte[] Iv => new byte[]
        {
            0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00
        };

        public AesEncryptor()
        {
            _aes = Aes.Create();
            // Parts 1 to 4 become bytes 0-7, 8-15, 16-23 and 24-31 of the key, so their order
            // matters.
            _aes.Key = CryptoKey1.Concat(CryptoKey2).Concat(CryptoKey3).Concat(CryptoKey4).ToArray();
        }

        public string Encrypt(string source)
        {
            byte[] result;
            // Example: "hello" is 5 UTF-8 bytes, padded to one 16-byte block, and comes back as 24
            // Base64 characters.
            var inputBytes = Encoding.UTF8.GetBytes(source);
            using (var encryptor = _aes.CreateEncryptor(_aes.Key, Iv))
            {
                result = ExecuteAlgorithm(inputBytes, encryptor);
            }

            return System.Convert.ToBase64String(result);
        }

        public string Decrypt(string source)
        {
            byte[] result;
            // Throws FormatException on non-Base64 input; a wrong key, Iv or ciphertext usually
            // surfaces as a CryptographicException.
            var inputBytes = System.Convert.FromBase64String(source);
            using (var encryptor = _aes.CreateDecryptor(_aes.Key, Iv))
            {
                result = ExecuteAlgorithm(inputBytes, encryptor);
            }

            return Encoding.UTF8.GetString(result);
        }

        public byte[] Encrypt(byte[] source)
        {
            byte[] result;
            using (var encryptor = _aes.CreateEncryptor(_aes.Key, Iv))
            {
                result = ExecuteAlgorithm(source, encryptor);
            }

            return result;
        }

        public byte[] Decrypt(byte[] source)
        {
            byte[] result;
            using (var encryptor = _aes.CreateDecryptor(_aes.Key, Iv))
            {
                result = ExecuteAlgorithm(source, encryptor);
            }

            return result;
        }

        private byte[] ExecuteAlgorithm(byte[] source, ICryptoTransform cryptoTransform)
        {
            byte[] result;
            using (var memoryStream = new MemoryStream())

            {
                // Disposing the CryptoStream flushes the final padded block into memoryStream, so
                // ToArray must run after this using block closes.
                using (var cryptoStream = new CryptoStream(memoryStream, cryptoTransform, CryptoStreamMode.Write))
                {
                    cryptoStream.Write(source, 0, source.Length);
                }

                result = memoryStream.ToArray();
            }

            return result;
        }
    }
}
