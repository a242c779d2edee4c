using System.Threading;
using System.Threading.Tasks;
using Autofac;
using Vallalin.Common.ApiModels.Constants;
using Vallalin.Common.ApiModels.NetworkStorage;
using Vallalin.Common.Wibs.Json;
using Vallalin.Dal.DB.Contexts;
using Vallalin.Dal.DB.Entities;
using Vallalin.Dal.DB.Enums;
using Vallalin.Dal.DB.IsolationLevel;
using Vallalin.Dal.Repositories.Configurations;
using Nfs;
using Nito.AsyncEx;

namespace Vallalin.SharedLogic.Services;

public interface INetworkStorageService
{
    /// <summary>
    /// Connects the given storage; only one storage is handled, since disconnect and get take no
    /// argument.
    /// </summary>
    Task ConnectAsync(NetworkStorage storage, CancellationToken cancellationToken = default);
    Task DisconnectAsync(CancellationToken cancellationToken = default);
    /// <summary>
    /// Returns null when no storage is configured.
    /// </summary>
    Task<NetworkStorage?> GetStorageAsync(CancellationToken cancellationToken = default);
    /// <summary>
    /// Returns null when no storage info is available.
    /// </summary>
    Task<NetworkStorageInfo?> GetStorageInfoAsync(CancellationToken cancellationToken = default);
}
