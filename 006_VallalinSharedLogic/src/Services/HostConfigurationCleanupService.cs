/*
 * Runs the host configuration repository's cleanup and returns its task to the caller without
 * awaiting it.
 */
using System.Threading.Tasks;
using Vallalin.Dal.Repositories.HostConfiguration;

namespace Vallalin.SharedLogic.Services
{
    public class HostConfigurationCleanupService
    {
        private readonly HostConfigurationRepository _hostConfigurationRepository;

        public HostConfigurationCleanupService(HostConfigurationRepository hostConfigurationRepository)
        {
            _hostConfigurationRepository = hostConfigurationRepository;
        }

        public Task Run()
        {
            return _hostConfigurationRepository.Cleanup();
        }
    }
}
