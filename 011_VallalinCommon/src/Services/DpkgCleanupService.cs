/*
 * Run passes UpdatePackageVersionConfig.DpkgDir and true to DirectoryEx.DeleteIfExists, and the
 * service keeps no state between calls.
 */
using Vallalin.Common.IO;
using Vallalin.Common.Types;

namespace Vallalin.Common.Services
{
    public class DpkgCleanupService
    {

        public DpkgCleanupService()
        {
        }

        public void Run()
        {
            DirectoryEx.DeleteIfExists(UpdatePackageVersionConfig.DpkgDir, true);
        }
    }
}
