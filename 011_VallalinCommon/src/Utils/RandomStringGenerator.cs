/*
 * Builds a string of the given length from uppercase letters and digits. Each character is drawn
 * independently by RandomNumberGenerator.
 */
using System.Security.Cryptography;

namespace Vallalin.Common.Utils;

public static class RandomStringGenerator
{
    public static string Generate(int length)
    {
        const string chars = "ABCDEFGHIJKLMNOPQRSTUVWXYZ0123456789";
        return new string(Enumerable.Repeat(chars, length)
            .Select(s => s[RandomNumberGenerator.GetInt32(s.Length)]).ToArray());
    }
}
