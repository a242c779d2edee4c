/*
 * Two-way encryption contract with string and byte-array overloads for both directions.
 */
namespace Vallalin.Common.Cryptography;

public interface IEncryptor
{
    string Encrypt( string source );
    string Decrypt( string source );
    byte[] Encrypt( byte[] source );
    byte[] Decrypt( byte[] source );
}
