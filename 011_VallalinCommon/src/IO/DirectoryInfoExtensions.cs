/*
 * Empties a directory in place: its top-level files go first, then each subdirectory with all of
 * its contents, and the directory itself stays.
 */
using System.IO;

namespace Vallalin.Common.IO;

public static class DirectoryInfoExtensions
{
    public static void Empty(this DirectoryInfo di)
    {
        foreach(System.IO.FileInfo file in di.GetFiles()) file.Delete();
        foreach(System.IO.DirectoryInfo subDirectory in di.GetDirectories()) subDirectory.Delete(true);
    }
}
