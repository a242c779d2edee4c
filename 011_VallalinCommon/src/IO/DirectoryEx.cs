/*
 * Directory helpers. DeleteIfExists and CreateIfNotExists check existence first, so a missing or
 * already present directory is not an error. Copy mirrors a source tree into a destination,
 * handling files first and then, if asked, each subdirectory by recursion. Each file is either
 * copied byte for byte through FileEx.CopyFileAsync or read as text, encrypted or decrypted by the
 * given IEncryptor, and written out.
 */
using System;
using System.IO;
using System.Threading.Tasks;
using Vallalin.Common.Cryptography;
using Newtonsoft.Json;

namespace Vallalin.Common.IO;

public static class DirectoryEx
{
    public static void DeleteIfExists(string path, bool recursive = false)
    {
        // With recursive false, Directory.Delete throws an IOException on a directory that still
        // has contents.
        if (Directory.Exists(path))
        {
            Directory.Delete(path, recursive);
        }
    }

    public static void CreateIfNotExists(string path)
    {
        if (!Directory.Exists(path))
        {
            Directory.CreateDirectory(path);
        }
    }

    public static async Task Copy(string sourceDir, string destinationDir, bool recursive, IEncryptor? encryptor = null, bool? encrypt = null)
    {
        var dir = new DirectoryInfo(sourceDir);

        if (!dir.Exists) throw new DirectoryNotFoundException("Source directory not found: " + dir.FullName);

        // Subdirectories are listed before the destination is created, so a destination made as a
        // direct child of the source is not copied into itself at this level.
        var dirs = dir.GetDirectories();

        Directory.CreateDirectory(destinationDir);

        // Get the files in the directory and copy them to the new location.
        foreach (var file in dir.GetFiles())
        {
            var targetFilePath = Path.Combine(destinationDir, file.Name);
            // The text path runs only when both encryptor and encrypt are given; encrypt true
            // encrypts each file's whole text, false decrypts it, and a null for either falls back
            // to a plain copy.
            if (encryptor!=null && encrypt != null)
            {
                string content = await File.ReadAllTextAsync(file.FullName).ConfigureAwait(false);
                await File.WriteAllTextAsync(targetFilePath, encrypt.Value ? encryptor.Encrypt(content) : encryptor.Decrypt(content)).ConfigureAwait(false);
                
            }
            else
            {
                await FileEx.CopyFileAsync(file.FullName, targetFilePath).ConfigureAwait(false);
            }
        }

        // If recursive and copying subdirectories, recursively call this method
        if (recursive)
        {
            foreach (var subDir in dirs)
            {
                var newDestinationDir = System.IO.Path.Combine(destinationDir, subDir.Name);
                // The same encryptor and encrypt values pass to every level, so the whole tree
                // gets one treatment.
                await Copy(subDir.FullName, newDestinationDir, recursive, encryptor, encrypt).ConfigureAwait(false);
            }
        }
    }
}
