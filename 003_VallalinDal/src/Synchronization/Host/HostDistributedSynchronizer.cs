/*
 * Wraps another synchronizer and supplies HostLockKey whenever no tag is given. Untagged host
 * calls on one resource therefore share the key HostLockKey_resource, and an untagged Reset clears
 * every key containing HostLockKey.
 */
using System;
using System.Threading.Tasks;

namespace Vallalin.Dal.Synchronization.Host;

class HostDistributedSynchronizer : IHostDistributedSynchronizer
{
    private readonly IDistributedSynchronizer _wrapped;
        
    private const string HOST_LOCK_KEY = "HostLockKey";

    public HostDistributedSynchronizer(IDistributedSynchronizer wrapped)
    {
        _wrapped = wrapped;
    }

    public Task<T> Execute<T>(string resource, Func<Task<T>> action, Func<T> onCannotExecute = null, string tag = null) => _wrapped.Execute(resource, action, onCannotExecute, tag ?? HOST_LOCK_KEY);

    public Task Reset(string tag = null) => _wrapped.Reset(tag ?? HOST_LOCK_KEY);

    public void Dispose()
    {
        _wrapped.Dispose();
    }
}
