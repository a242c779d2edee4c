/*
 * Declares the BMC account manager contract as abstract members. Subclasses list, create, update
 * and delete accounts on a host, with an optional channel when listing and updating. They share a
 * helper that builds a string variable from a raw source.
 */
using System.Threading.Tasks;
using Vallalin.Common.ApiModels.Host;
using Vallalin.Common.Profile;
using Vallalin.Dal.DB.Entities;

namespace Vallalin.SharedLogic.HostBmcAccount;

public abstract class HostBmcAccountManagerBase : IHostBmcAccountManager
{
    public abstract Task<HostBmcAccountsModel> GetAll(HostEntity host, int? channel);
    
    public abstract Task Create(HostEntity host, HostBmcAccountWriteModel hostBmcAccountModel);
    
    public abstract Task Update(HostEntity host, HostBmcAccountReadModel prevModel, HostBmcAccountWriteModel newModel, int? channel = null);
    
    public abstract Task Delete(HostEntity host, int accountId);

    /// <summary>
    /// Uses the given text as both Source and StubSource, with no source or status transformers.
    /// </summary>
    protected static VariableInfo CreateVariable(string source)
    {
        return new()
        {
            Source = new()
            {
                Source = source,
                StubSource = source,
                SourceTransformers = System.Array.Empty<ISourceTransform>(),
                StatusTransformers = System.Array.Empty<ISourceTransform>(),
            },
            Type = VariableBaseType.String,
        };
    }
}
