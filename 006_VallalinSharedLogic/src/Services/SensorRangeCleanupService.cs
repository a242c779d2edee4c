/*
 * Thin wrapper that runs the sensor range repository's Cleanup and hands its task back to the
 * caller.
 */
using Vallalin.Dal.Repositories.SensorRange;

namespace Vallalin.SharedLogic.Services
{
    public class SensorRangeCleanupService
    {
        private readonly SensorRangeRepository _sensorRangeRepository;

        public SensorRangeCleanupService(SensorRangeRepository sensorRangeRepository) 
        {
            _sensorRangeRepository = sensorRangeRepository;
        }

        public Task Run()
            => _sensorRangeRepository.Cleanup();
    }
}
