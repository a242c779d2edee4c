/*
 * Copies one file through streams. The source must exist, the destination is created or
 * overwritten, and both streams close when the method ends.
 */
using System.IO;
using System.Threading.Tasks;

namespace Vallalin.Common.IO;

public static class FileEx
{
    public static async Task CopyFileAsync(string sourcePath, string destinationPath)
    {
        //asynchronous File Copy
        using Stream source = File.Open(sourcePath, FileMode.Open);
        using Stream destination = File.Create(destinationPath);
            
        await source.CopyToAsync(destination);
    }
}
