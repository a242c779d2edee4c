/*
 * Small string helpers for the common library: removal of padding and control characters, two
 * hashes that give the same value for the same text on every run, CSV cell quoting, reading an OS
 * kind from a version string and masking a password in a command line.
 */
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using Vallalin.Common.Enums;

namespace Vallalin.Common.Extensions
{
    public static class StringExtensions
    {
        public static string TrimEx(this string s)
        {
            // Unlike plain Trim, this also strips NUL characters, but it leaves tabs and other
            // whitespace at the ends.
            return s.Trim(new[] {' ', '\0', '\r', '\n' });
        }


        public static string RemoveControlSymbols(this string s)
        {
            // Removes every control character anywhere in the string, tabs and newlines included.
            return new string(s.Where(c => !char.IsControl(c)).ToArray());
        }

        public static string CreateMd5Hash(this string s)
        {
            using var md5 = MD5.Create();
            
            // Encoding.ASCII turns each non-ASCII character into '?', so strings that differ only
            // in such characters give the same hash.
            byte[] inputBytes = Encoding.ASCII.GetBytes(s);
            byte[] hashBytes = md5.ComputeHash(inputBytes);

            var sb = new StringBuilder();
            for (int i = 0; i < hashBytes.Length; i++)
            {
                // Each byte becomes two uppercase hex digits, giving a 32-character result.
                sb.Append(hashBytes[i].ToString("X2"));
            }

            return sb.ToString();
        }

        /// <summary>
        /// Unlike string.GetHashCode, which can change between runs, this returns the same value
        /// for the same text every time.
        /// </summary>
        public static int GetPersistentHashCode(this string str)
        {
            int hash1 = 5381;
            int hash2 = hash1;
        
            // Even-index characters feed hash1 and odd-index ones feed hash2; the loop ends at the
            // first NUL, so "ab\0c" hashes like "ab", and an empty string returns the start values
            // combined.
            for (int i = 0; i < str.Length && str[i] != '\0'; i += 2)
            {
                hash1 = ((hash1 << 5) + hash1) ^ str[i];
                // For an odd length, the last character goes only into hash1 before the loop ends.
                if (i == str.Length - 1 || str[i + 1] == '\0')
                    break;
                hash2 = ((hash2 << 5) + hash2) ^ str[i + 1];
            }
        
            // In the default unchecked context, overflow wraps around rather than throwing.
            return hash1 + (hash2 * 1566083941);
        }

        public static string RemoveCR(this string s)
        {
            // Drops only carriage returns, turning CRLF line endings into LF.
            return s.Replace("\r","");
        }

        public static string ToCsvCell(this string s)
        {
            // A cell is quoted only if it holds a comma, a double quote, CR or LF.
            bool containSpecSymbol = s.Contains(",") || s.Contains("\"") || s.Contains("\r") || s.Contains("\n");
            if (containSpecSymbol)
            {
                var stringBuilder = new StringBuilder();
                stringBuilder.Append("\"");
                foreach(var x in s)
                {
                    stringBuilder.Append(x);
                    // Each quote is doubled inside the surrounding quotes, e.g. a"b becomes
                    // "a""b".
                    if (x == '"') stringBuilder.Append("\"");
                }
                stringBuilder.Append("\"");

                return stringBuilder.ToString();
            }
            return s;
        } 

        public static OsName? GetOsName(this string version)
        {
            OsName? osName = null;
            if( version != null)
            {
                string[] verParts = version.Split(".");
                if (verParts.Length == 4)
                {
                    if (verParts[2] == "0")
                    {
                        osName = OsName.Windows;
                    }
                    else if (verParts[2] == "1")
                    {
                        osName = OsName.Linux;
                    }
                }
            }
            return osName;
        }

        /// <summary>
        /// Masks the password of a command line (the word after -P, as ipmitool and torderio take it).
        /// </summary>
        public static string HidePassword(this string command) =>
            command == null ? null : System.Text.RegularExpressions.Regex.Replace(command, @"(?<=(^|\s)-P\s+)\S+", "***");
    }
}
