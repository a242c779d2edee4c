/*
 * Exposes a single Run entry point that hands straight off to the repository's Cleanup, returning
 * its task unawaited so callers observe completion and failure.
 */
using System.Threading.Tasks;
using Vallalin.Dal.Repositories.DeviceModelParameter;

namespace Vallalin.SharedLogic.Services
{
    public class DeviceModelParameterCleanupService
    {
        private readonly DeviceModelParameterRepository _repository;

        public DeviceModelParameterCleanupService(DeviceModelParameterRepository repository)
        {
            _repository = repository;
        }

        public Task Run()
        {
            return _repository.Cleanup();
        }
    }
}
