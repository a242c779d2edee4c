/*
 * Deletes the dpkg package directory and its contents when Run is called, unless the stored
 * version update record says an update is still in progress; having no record counts as not in
 * progress.
 */
using Vallalin.Common.IO;
using Vallalin.Common.Types;
using Vallalin.Dal.Repositories.VersionUpdate;

namespace Vallalin.SharedLogic.Services
{
    public class DpkgCleanupService
    {
        private readonly VersionUpdateRepository _versionUpdateRepository;

        public DpkgCleanupService(VersionUpdateRepository versionUpdateRepository)
        {
            _versionUpdateRepository = versionUpdateRepository;
        }

        public async Task Run()
        {
            var prevVersion = await _versionUpdateRepository.Get();

            if (prevVersion == null || !prevVersion.InProgress)
            {
                DirectoryEx.DeleteIfExists(UpdatePackageVersionConfig.DpkgDir, true);
            }
        }
    }
}
