/*
 * Connects to, disconnects from and queries network storage; DisconnectAsync takes no storage
 * argument, so the service keeps track of the current storage itself.
 */
using System.Threading;
using System.Threading.Tasks;
using Autofac;
using Vallalin.Common.ApiModels.NetworkStorage;
using Vallalin.Dal.DB.Entities;
using Vallalin.Dal.DB.Enums;
using NetworkFileSystem;
using Nito.AsyncEx;

namespace Vallalin.SharedLogic.Services;

public interface INetworkStorageService
{
    Task ConnectAsync(NetworkStorage storage, CancellationToken cancellationToken = default);
    Task DisconnectAsync(CancellationToken cancellationToken = default);
    /// <summary>
    /// Both getters return nullable values, so callers must handle null.
    /// </summary>
    Task<NetworkStorage?> GetStorageAsync(CancellationToken cancellationToken = default);
    Task<NetworkStorageInfo?> GetStorageInfoAsync(CancellationToken cancellationToken = default);
}
