/*
 * Declares the operations for reading, creating, updating and deleting BMC accounts on a host, and
 * a factory that builds a manager for a given host asynchronously.
 */
using System.Threading.Tasks;
using Vallalin.Common.ApiModels.Host;
using Vallalin.Dal.DB.Entities;

namespace Vallalin.SharedLogic.HostBmcAccount;

public interface IHostBmcAccountManager
{
    Task<HostBmcAccountsModel> GetAll(HostEntity host, int? channel);
    Task Create(HostEntity host, HostBmcAccountWriteModel hostBmcAccountModel);
    /// <summary>
    /// Update receives the previously read state along with the new values; channel is optional and
    /// defaults to null.
    /// </summary>
    Task Update(HostEntity host, HostBmcAccountReadModel prevModel, HostBmcAccountWriteModel newModel, int? channel = null);
    /// <summary>
    /// Delete identifies the account only by its integer id.
    /// </summary>
    Task Delete(HostEntity host, int accountId);
}

public interface IHostBmcAccountManagerFactory
{
    Task<IHostBmcAccountManager> Create(HostEntity host);
}
