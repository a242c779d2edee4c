using NetworkFileSystem;
using Xunit;

namespace NetworkFileSystem.Tests;

// This machine's kernel has no NFS client (no nfs/nfs4 in /proc/filesystems, no loadable modules), so
// mount(2) of type nfs fails with ENODEV and only the failure path of MountStorageAsync can run here.
public class NfsTests
{
    private const string FstabPath = "/etc/fstab";

    [Fact]
    public async Task MountStorageAsync_MissingExport_ThrowsAndLeavesFstab()
    {
        var point = Directory.CreateTempSubdirectory("vallalin-nfs-test").FullName;
        var original = await File.ReadAllTextAsync(FstabPath);
        try
        {
            var e = await Assert.ThrowsAsync<NfsException>(() => new Nfs().MountStorageAsync("127.0.0.1:/vallalin-missing-export", point));

            Assert.Null(e.InnerException); // mount ran and reported the failure

            Assert.Equal(original, await File.ReadAllTextAsync(FstabPath));
        }
        finally
        {
            await File.WriteAllTextAsync(FstabPath, original);
            Directory.Delete(point);
        }
    }

    // df reads any mount point the same way; a tmpfs of a known size gives known numbers.
    [Fact]
    public async Task GetMountInfoAsync_ReadsUsedAndTotalFromDf()
    {
        var point = Directory.CreateTempSubdirectory("vallalin-df-test").FullName;
        Run("mount", "-t", "tmpfs", "-o", "size=4m", "tmpfs", point);
        try
        {
            await File.WriteAllBytesAsync(Path.Combine(point, "data"), new byte[1024 * 1024]);

            var (used, total) = await new Nfs().GetMountInfoAsync(point);

            Assert.Equal(4096, total);
            Assert.InRange(used, 1024, 1100);
        }
        finally
        {
            Run("umount", point);
            Directory.Delete(point);
        }
    }

    private static void Run(string fileName, params string[] arguments)
    {
        using var process = System.Diagnostics.Process.Start(fileName, arguments);
        process.WaitForExit();
        Assert.Equal(0, process.ExitCode);
    }
}
