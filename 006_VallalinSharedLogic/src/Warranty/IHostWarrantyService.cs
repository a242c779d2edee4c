/*
 * Loads or refreshes a host's warranty model by host id, and defines DisabledReasons, a mutable
 * struct of flags and reason texts.
 */
using System.Threading;
using System.Threading.Tasks;
using Vallalin.Common.ApiModels.Host;
using LazyCache;

namespace Vallalin.SharedLogic.Warranty;

/// <summary>
/// Because it is a struct, assignment copies it, so changing a copy leaves the original unchanged.
/// </summary>
public struct DisabledReasons
{
    public bool Disabled;
    public bool DisabledForAll;
    public string CallHomeDisabledReason;
    public string WarrantyDisabledReason;
}

public interface IHostWarrantyService
{
    Task<HostWarrantyModel> LoadHostWarrantyAsync(int hostId, CancellationToken cancellationToken = default);
    /// <summary>
    /// Unlike LoadHostWarrantyAsync, this method requires a cancellation token.
    /// </summary>
    Task<HostWarrantyModel> RefreshWarrantyAsync(int hostId, CancellationToken cancellationToken);
}
