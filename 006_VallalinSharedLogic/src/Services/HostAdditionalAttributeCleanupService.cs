/*
 * Resets the hostAdditionalAttribute directory, resolved against the working directory, by
 * deleting it if present and creating it again.
 */
using Vallalin.Common.IO;

namespace Vallalin.SharedLogic.Services
{
    public class HostAdditionalAttributeCleanupService
    {
        public void Run()
        {
            DirectoryEx.DeleteIfExists("hostAdditionalAttribute", true);
            DirectoryEx.CreateIfNotExists("hostAdditionalAttribute");
        }
    }
}
