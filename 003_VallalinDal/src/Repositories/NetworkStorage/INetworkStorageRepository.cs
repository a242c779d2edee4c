/*
 * Handles one network storage entity: GetAsync takes no key, and each call accepts an optional
 * cancellation token defaulting to none.
 */
using Vallalin.Dal.DB.Entities;

namespace Vallalin.Dal.Repositories.NetworkStorage;

public interface INetworkStorageRepository
{
    Task<NetworkStorageEntity> GetAsync(CancellationToken cancellationToken = default);

    Task SaveAsync(NetworkStorageEntity storage, CancellationToken cancellationToken = default);
    
    Task DeleteAsync(NetworkStorageEntity storage, CancellationToken cancellationToken = default);
}
