/*
 * Cleanup pass for host settings: Run reads every host from the host repository, collects their
 * Ids into a set and hands that set to the settings repository's DeleteExcept, so the current host
 * list is what the settings are pruned against.
 */
using Vallalin.Dal.Repositories.Host;
using Vallalin.SharedLogic.Services.HostSettings;

namespace Vallalin.SharedLogic.Services;

public class HostSettingsCleanupService
{
    #region Fields

    private readonly HostRepository _hostRepository;
    private readonly HostSettingsRepository _hostSettingsRepository;

    #endregion

    #region Constructor

    public HostSettingsCleanupService(
        HostRepository hostRepository,
        HostSettingsRepository hostSettingsRepository)
    {
        _hostRepository = hostRepository;
        _hostSettingsRepository = hostSettingsRepository;
    }

    #endregion

    public async Task Run()
    {
        var hosts = await _hostRepository.GetAll().ConfigureAwait(false);

        // ToHashSet drops duplicate ids; when the repository returns no hosts, the set passed on
        // is empty.
        await _hostSettingsRepository.DeleteExcept(hosts.Select(x => x.Id).ToHashSet()).ConfigureAwait(false);
    }
}
