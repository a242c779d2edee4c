/*
 * Contract for attaching an NFS export to a local directory, detaching it again, and reading that
 * mount's used and total space.
 */
using System.Threading;
using System.Threading.Tasks;

namespace NetworkFileSystem;

public interface INfs
{
    Task MountStorageAsync(string nfsSource, string localPoint, CancellationToken cancellationToken = default);

    Task UnmountStorageAsync(string nfsSource, string localPoint, CancellationToken cancellationToken = default);
    Task<(long used, long total)> GetMountInfoAsync(string localPoint, CancellationToken cancellationToken = default);
}
