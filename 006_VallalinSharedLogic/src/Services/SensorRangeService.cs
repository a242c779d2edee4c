/*
 * Manages per-host sensor ranges, the stored monitoring limits for numeric sensor variables, on
 * top of the sensor range, device profile and host repositories. Two paths create missing ranges.
 * GetOrCreate walks the host's device profile and covers hardware-sensor API variables, while
 * EnsureRanges covers the given variables that have border conditions. New ranges start with the
 * GreaterThen rule and are saved in one batch after the loop. The remaining methods read, update,
 * copy, reset, save or delete ranges through the repository.
 */
using Vallalin.Common.Enums;
using Vallalin.Dal.DB.Entities;
using Vallalin.Dal.DB.Enums;
using Vallalin.Dal.Extensions;
using Vallalin.Dal.Repositories.DeviceProfile;
using Vallalin.Dal.Repositories.Host;
using Vallalin.Dal.Repositories.SensorRange;
using Vallalin.Common.ApiModels;
using ValueType = Vallalin.Common.Enums.ValueType;

namespace Vallalin.SharedLogic.Services
{
    public class SensorRangeService
    {
        private readonly ISensorRangeRepository _sensorRangeRepository;
        private readonly IDeviceProfileRepository _deviceProfileRepository;
        private readonly IHostRepository _hostRepository;

        public SensorRangeService(ISensorRangeRepository sensorRangeRepository,
            IDeviceProfileRepository deviceProfileRepository, IHostRepository hostRepository)
        {
            _sensorRangeRepository = sensorRangeRepository;
            _deviceProfileRepository = deviceProfileRepository;
            _hostRepository = hostRepository;
        }

        public Task<IList<SensorRangeEntity>> GetAll()
            => _sensorRangeRepository.GetAll();

        public Task<IList<SensorRangeEntity>> GetByHostId(int hostId)
            => _sensorRangeRepository.FindAllByHostId(hostId);

        public async Task<Dictionary<int, SensorRangeEntity>> GetOrCreate(int hostId)
        {
            // Existing ranges are loaded once and matched in memory by API variable id inside the
            // loop.
            var rangeList = await _sensorRangeRepository.FindAllByHostId(hostId).ConfigureAwait(false);
            var rangeMap = new Dictionary<int, SensorRangeEntity>();

            var host = await _hostRepository.FindOne(hostId).ConfigureAwait(false);
            // An unknown host yields an empty map, and nothing is created.
            if (host is null) return new Dictionary<int, SensorRangeEntity>();

            var profile = await _deviceProfileRepository.FindOne(host.ProfileId).ConfigureAwait(false);

            var blocks = await _deviceProfileRepository.GetBlocksByProfileId(profile.Id);
            var rangesToBeSaved = new List<SensorRangeEntity>();

            foreach (var block in blocks)
            {
                var apiVariables = await _deviceProfileRepository.GetApiVariablesFromBlock(block.Id).ConfigureAwait(false);

                foreach (var apiVariable in apiVariables)
                {
                    // Only hardware-sensor variables with Float or Int values get a range; other
                    // natures and value types are skipped.
                    if (apiVariable.GetNature().Equals(Nature.HardwareSensor)
                        && (apiVariable.GetValueType().Equals(ValueType.Float)
                            || apiVariable.GetValueType().Equals(ValueType.Int)))
                    {
                        var range = rangeList.FirstOrDefault(o => o.ApiVariable.Id == apiVariable.Id);
                        if (range is null)
                        {
                            // The new range is bound to the API variable and the host, with the
                            // GreaterThen rule stored as its enum name text. It also goes into the
                            // map, so the caller sees it together with the existing ones.
                            range = new SensorRangeEntity()
                            {
                                ApiVariable = apiVariable,
                                HostId = hostId,
                                Rule = MonitoringRule.GreaterThen.ToString("G")
                            };
                            rangesToBeSaved.Add(range);
                        }

                        // Dictionary.Add throws if the same API variable id comes up twice across
                        // the profile's blocks.
                        rangeMap.Add(apiVariable.Id, range);
                    }
                }
            }

            // One Save call writes all new ranges; if none were missing, nothing is written.
            if (rangesToBeSaved.Count > 0)
                await _sensorRangeRepository.Save(rangesToBeSaved).ConfigureAwait(false);

            return rangeMap;
        }

        /// <summary>
        /// The agent path's ranges of the host, one per variable with border conditions, created
        /// (GreaterThen, no limits, as GetOrCreate does) for variables that have none yet.
        /// </summary>
        public async Task<IList<SensorRangeEntity>> EnsureRanges(int hostId, IList<VariableEntity> variables)
        {
            var rangeList = await _sensorRangeRepository.FindAllByHostId(hostId).ConfigureAwait(false);
            var result = new List<SensorRangeEntity>();
            var rangesToBeSaved = new List<SensorRangeEntity>();

            foreach (var variable in variables.Where(x => x.BorderConditions))
            {
                // Matches on the Variable link, so ranges tied only to an API variable have a null
                // Variable and never match here.
                var range = rangeList.FirstOrDefault(o => o.Variable?.Id == variable.Id);
                if (range is null)
                {
                    range = new SensorRangeEntity
                    {
                        Variable = variable,
                        HostId = hostId,
                        Rule = MonitoringRule.GreaterThen.ToString("G")
                    };
                    rangesToBeSaved.Add(range);
                }

                // The result holds existing and new ranges in the order of the input variables.
                result.Add(range);
            }

            if (rangesToBeSaved.Count > 0)
                await _sensorRangeRepository.Save(rangesToBeSaved).ConfigureAwait(false);

            return result;
        }

        public async Task<SensorRangeEntity> Update(SensorRangeModel sensorRange)
        {
            // Loads the stored range by the model's id, overwrites its fields from the model
            // through PopulateFrom and saves it; the returned object is the saved entity, not the
            // model.
            var entity = await _sensorRangeRepository.Get(sensorRange.Id).ConfigureAwait(false);
            entity.PopulateFrom(sensorRange);
            await _sensorRangeRepository.Save(entity).ConfigureAwait(false);

            return entity;
        }

        public async Task Copy(
            HostEntity sourceHost, IEnumerable<HostEntity> targetHosts)
        {
            var sourceRanges = await _sensorRangeRepository.FindAllByHostId(sourceHost.Id).ConfigureAwait(false);
            // The map is keyed by API variable id, and ToDictionary throws on a duplicate key.
            var sourceRangeMap = sourceRanges.ToDictionary(x => x.ApiVariable.Id);

            foreach (var targetHost in targetHosts)
            {
                var targetRanges = await _sensorRangeRepository.FindAllByHostId(targetHost.Id).ConfigureAwait(false);
                var targetRangeMap = targetRanges.ToDictionary(x => x.ApiVariable.Id);

                foreach (var sourceRangeKv in sourceRangeMap)
                {
                    // Only ranges for API variables present on both hosts receive values. Target
                    // ranges without a source counterpart are saved unchanged, and no target range
                    // is created.
                    if (targetRangeMap.TryGetValue(sourceRangeKv.Key, out var targetRange))
                    {
                        sourceRangeKv.Value.CopyTo(targetRange);
                    }
                }

                // Each target host is saved inside the loop, with all of that host's ranges in one
                // call.
                await _sensorRangeRepository.Save(targetRangeMap.Values).ConfigureAwait(false);
            }
        }

        public async Task Reset(int hostId)
        {
            var ranges = await _sensorRangeRepository.FindAllByHostId(hostId).ConfigureAwait(false);

            foreach (var range in ranges)
            {
                // Reset changes each entity in memory; the single Save after the loop persists all
                // of them.
                range.Reset();
            }

            await _sensorRangeRepository.Save(ranges).ConfigureAwait(false);
        }

        public Task Save(IEnumerable<SensorRangeEntity> ranges) => _sensorRangeRepository.Save(ranges);

        public Task DeleteAllByHostId(int hostId) => _sensorRangeRepository.DeleteAllByHostId(hostId);

    }
}
