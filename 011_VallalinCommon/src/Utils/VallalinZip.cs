/*
 * Packs a directory tree into an in-memory zip, with an optional text file at its root, and
 * returns it as a VallalinFile. It also returns a flag that is true only if some file content or
 * the version file was written. Subdirectories are walked recursively and mirrored as entries.
 * When a filter is given, each file it accepts is deleted from disk after it is copied into the
 * archive.
 */
using System.IO.Compression;
using Vallalin.Common.ApiModels;

namespace Vallalin.Common.Utils;

public static class VallalinZip
{
    public static async Task<(VallalinFile, bool)> CreateZipArchive(string path, string archiveName, string? versionFileName = null, string? versionFileContent = null, Func<string, bool>? filter = null)
    {
        if (!Directory.Exists(path))
        {
            throw new ArgumentException("The provided path does not exist or is not a directory.");
        }
            
        bool notEmpty = false;
        byte[] zipArchiveContent;
            
        await using (var memoryStream = new MemoryStream())
        {
            // leaveOpen is true so the MemoryStream outlives the archive. Disposing the archive
            // writes the zip's central directory, so ToArray runs only after this block ends.
            using (var zipArchive = new ZipArchive(memoryStream, ZipArchiveMode.Create, true))
            {
                if (versionFileName != null && versionFileContent != null)
                {
                    AddVersionFileToZipArchive(zipArchive, versionFileName, versionFileContent);
                    notEmpty = true;
                }
                // Empty directories add entries but never set the flag; only copied files do.
                notEmpty |= await AddDirectoryToZipArchive(path, zipArchive, string.Empty, filter).ConfigureAwait(false);
            }
            zipArchiveContent = memoryStream.ToArray();
        }

        return (new VallalinFile(archiveName, zipArchiveContent, "application/zip"), notEmpty);
    }

    private static async Task<bool> AddDirectoryToZipArchive(string path, ZipArchive zipArchive, string entryPath, Func<string, bool>? filter)
    {
        bool notEmpty = false;
            
        // The root gets no entry of its own; each subdirectory gets an explicit "name/" entry,
        // even when it ends up empty.
        if (entryPath != string.Empty)
        {
            string directoryEntryName = $"{entryPath}/";
            zipArchive.CreateEntry(directoryEntryName);
        }

        foreach (string filePath in Directory.GetFiles(path))
        {
            if (filter == null || filter(filePath))
            {
                // Path.Combine uses the OS separator, so nested entry names contain backslashes on
                // Windows. With an empty entryPath, the name is just the file name.
                string entryName = Path.Combine(entryPath, Path.GetFileName(filePath));
                var entry = zipArchive.CreateEntry(entryName);
            
                await using (var fileStream = new FileStream(filePath, FileMode.Open, FileAccess.Read))
                await using (var entryStream = entry.Open())
                {
                    await fileStream.CopyToAsync(entryStream).ConfigureAwait(false);
                    notEmpty = true;
                }

                if (filter != null)
                {
                    // Deletion happens only with a filter, and only for files it accepted and
                    // copied; without a filter, source files stay.
                    File.Delete(filePath);
                }
            }
        }

        foreach (string directoryPath in Directory.GetDirectories(path))
        {
            string subEntryPath = Path.Combine(entryPath, Path.GetFileName(directoryPath));
            notEmpty |= await AddDirectoryToZipArchive(directoryPath, zipArchive, subEntryPath, filter).ConfigureAwait(false);
        }

        return notEmpty;
    }

    private static void AddVersionFileToZipArchive(ZipArchive zipArchive, string fileName, string content)
    {
        var entry = zipArchive.CreateEntry(fileName);

        // StreamWriter writes UTF-8 by default, and disposing it also closes the entry stream.
        using (var streamWriter = new StreamWriter(entry.Open()))
        {
            streamWriter.Write(content);
        }
    }
}
