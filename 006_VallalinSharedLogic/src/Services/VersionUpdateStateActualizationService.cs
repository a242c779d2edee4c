/*
 * Clears a leftover in-progress flag on the stored version-update record.
 */
using System.Threading.Tasks;
using Vallalin.Dal.Repositories.VersionUpdate;

namespace Vallalin.SharedLogic.Services;

public class VersionUpdateStateActualizationService
{
    private readonly VersionUpdateRepository _versionUpdateRepository;

    public VersionUpdateStateActualizationService(VersionUpdateRepository versionUpdateRepository)
    {
        _versionUpdateRepository = versionUpdateRepository;
    }

    public async Task Run()
    {
        var prevVersion = await _versionUpdateRepository.Get().ConfigureAwait(false);
        // No record, or one already not in progress, is left untouched. After clearing,
        // GetUpdateVersionStatus in SystemInfoService stops answering "in progress" and reports
        // the outcome from the log.
        if (prevVersion is { InProgress: true })
        {
            prevVersion.InProgress = false;
            await _versionUpdateRepository.Update(prevVersion).ConfigureAwait(false);
        }
    }
}
