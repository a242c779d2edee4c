/*
 * Converts between byte arrays, hex strings, integers and text. BytesToValue builds integers byte
 * by byte in little-endian order, while the MemoryMarshal readers use the machine's native order.
 * The instance methods delegate to the static versions.
 */
using System.Runtime.InteropServices;
using System.Text;
using System.Text.RegularExpressions;

namespace Vallalin.Common.Utils;

public class HexUtils
{
    public static ulong BytesToValue(byte[] bytes, int index, int count)
    {
        ulong result = 0;

        for (int i = 0; i < count; i++)
        {
            // Byte i is shifted by 8*i, so the first byte is least significant. For example {0x34,
            // 0x12} with count 2 gives 0x1234.
            result += (((ulong) bytes[index + i]) << (8 * i));
        }
        return result;
    }
    
    public static ulong BytesToUInt64(byte[] bytes, int index)
    {
        var span = (ReadOnlySpan<byte>) bytes;
        // Slice throws ArgumentOutOfRangeException when fewer than 8 bytes remain after index.
        span = span.Slice(index, 8);
        return MemoryMarshal.Cast<byte, ulong>(span)[0];
    }
    
    public static uint BytesToUInt32(byte[] bytes, int index)
    {
        var span = (ReadOnlySpan<byte>) bytes;
        span = span.Slice(index, 4);
        return MemoryMarshal.Cast<byte, uint>(span)[0];
    }
    
    public static byte[] HexStringToBytesStatic(string hex_raw)
    {
        // Every non-hex character is dropped, so "1f 2a" becomes "1f2a" before the length check.
        string hex = Regex.Replace(hex_raw, "[^0-9a-fA-F]", "");
        if (hex.Length % 2 == 1)
            throw new Exception("The binary key cannot have an odd number of digits");
        // Each even index starts a two-digit pair parsed in base 16, giving one byte per pair.
        return Enumerable.Range(0, hex.Length).Where(x => x % 2 == 0).Select(x => Convert.ToByte(hex.Substring(x, 2), 16)).ToArray();
    }
    
    public byte[] HexStringToBytes(string hex_raw)
    {
        return HexStringToBytesStatic(hex_raw);
    }
    
    public byte[] ByteSubarray(byte[] bytes, int start, int len)
    {
        byte[] result = new byte[len];
        Array.Copy(bytes, start, result, 0, len);
        return result;
    }
    
    public string BytesToAsciiString(byte[] bytes)
    {
        string rawString = Encoding.Default.GetString(bytes);
        // Every NUL character is removed, not only trailing ones. Encoding.Default is UTF-8 on
        // .NET Core.
        return Regex.Replace(rawString, @"[\0]", "");
    }
    
    public static string GetStringFromBytes(byte[] data, int index, int maxLength)
    {
        // When the data is short, the limit is cut to the remaining bytes.
        if (data.Length - index < maxLength) maxLength = data.Length - index;
        int ind = Array.IndexOf(data, (byte)0x00, index, maxLength);
        // A zero byte found after position 0 ends the text there. For data "AB\0C" with index 0
        // and max 10, the limit becomes 4, the zero is found at 2, and the result is "AB".
        if (ind > 0) maxLength = ind - index;
        string str = Encoding.ASCII.GetString(data, index, maxLength);
        return str.Trim();
    }
    
    public Int64 HexToInt64(string inValue)
    {
        return Convert.ToInt64(inValue, 16);
    }

    public string BytesToHexString(byte[] bytes, string bytePrefix = "0x")
    {
        return BytesToHexStringStatic(bytes, bytePrefix);
    }

    public static string BytesToHexStringStatic(byte[] bytes, string bytePrefix = "0x")
    {
        var result = new StringBuilder(bytes.Length*2 + bytePrefix.Length+1);
        for (int bi = 0; bi < bytes.Length; bi++)
        {
            result.Append(bytePrefix);
            // Bytes {0x0A, 0xFF} give "0x0a 0xff", with no space after the last byte.
            result.AppendFormat("{0:x2}", bytes[bi]);
            if (bi<bytes.Length-1) result.Append(" ");
        }
        return result.ToString();
    }
}
