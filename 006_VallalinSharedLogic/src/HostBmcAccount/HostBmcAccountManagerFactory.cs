/*
 * Picks the BMC account manager for a host from its profile's BmcAccountProtocol and resolves that
 * implementation from the Autofac container on every call.
 */
using System.Threading.Tasks;
using Autofac;
using Vallalin.Common.Profile;
using Vallalin.Dal.DB.Entities;
using Vallalin.SharedLogic.Services;

namespace Vallalin.SharedLogic.HostBmcAccount;

internal class HostBmcAccountManagerFactory : IHostBmcAccountManagerFactory
{
    private readonly IComponentContext _componentContext;
    private readonly ProfileJsonDatabaseService _profileJsonDatabaseService;

    public HostBmcAccountManagerFactory(IComponentContext componentContext, ProfileJsonDatabaseService profileJsonDatabaseService)
    {
        _componentContext = componentContext;
        _profileJsonDatabaseService = profileJsonDatabaseService;
    }

    public async Task<IHostBmcAccountManager> Create(HostEntity host)
    {
        var profile = await _profileJsonDatabaseService.TryFindProfile(host.Model.Id, host.ProfileId, false);

        // Matching is exact and case-sensitive, so only "ipmi" or "redfish" succeed. Any other
        // value, null included, falls to the discard arm and raises NotSupportedException.
        return profile.BmcAccountProtocol switch
        {
            "ipmi" => _componentContext.Resolve<HostBmcIpmiAccountManager>(),
            "redfish" => _componentContext.Resolve<HostBmcRedfishAccountManager>(),
            var _ => throw new System.NotSupportedException(),
        };
    }
}
