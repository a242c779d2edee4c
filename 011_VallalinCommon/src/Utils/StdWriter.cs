/*
 * Writes a string to standard error or standard output. Each call opens its own console stream,
 * writes through a StreamWriter, and disposes both, which flushes the text and closes that stream.
 */
namespace Vallalin.Common.Utils;

public static class StdWriter
{
    public static async Task WriteErrorToStdErr(string error)
    {
        using var stream = Console.OpenStandardError();
        await WriteToStream(error, stream).ConfigureAwait(false);
    }

    public static async Task WriteDataToStdOut(string result)
    {
        using var stream = Console.OpenStandardOutput();
        await WriteToStream(result, stream).ConfigureAwait(false);
    }

    private static async Task WriteToStream(string s, Stream stream)
    {
        using var sw = new StreamWriter(stream);
        await sw.WriteAsync(s).ConfigureAwait(false);
    }
}
