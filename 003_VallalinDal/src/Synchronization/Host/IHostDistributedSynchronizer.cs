namespace Vallalin.Dal.Synchronization.Host;

/// <summary>
/// Synchronizer for host work; the default tag keeps host locks apart from other locks.
/// </summary>
public interface IHostDistributedSynchronizer : IDistributedSynchronizer
{
}
