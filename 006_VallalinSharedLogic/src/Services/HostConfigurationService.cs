using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Vallalin.Common.ApiModels;
using Vallalin.Common.Exceptions;
using Vallalin.Dal.DB;
using Vallalin.Dal.DB.Entities;
using Vallalin.Dal.DB.Enums;
using Vallalin.Dal.Repositories.DeviceProfile;
using Vallalin.Dal.Repositories.Host;
using Vallalin.Dal.Repositories.HostConfiguration;
using Vallalin.Inventory.Data.State;
using log4net;

namespace Vallalin.SharedLogic.Services
{
    /// <summary>
    /// Keeps per-host configuration snapshots: a reference value to compare against and the current
    /// value. Also maps the snapshots to API models using profile metadata.
    /// </summary>
    public class HostConfigurationService
    {
        private readonly IHostConfigurationRepository _hostConfigurationRepository;
        private readonly IHostRepository _hostRepository;
        private readonly IDeviceProfileRepository _deviceProfileRepository;
        private readonly DeviceProfileService _deviceProfileService;
        private readonly CacheInvalidationInitiatorService _cacheInvalidator;
        private readonly ProfileJsonDatabaseService _profileJsonDatabaseService;
        private ILog _log = LogManager.GetLogger(typeof(HostConfigurationService));

        public HostConfigurationService(
            IHostConfigurationRepository hostConfigurationRepository,
            IHostRepository hostRepository,
            IDeviceProfileRepository deviceProfileRepository,
            DeviceProfileService deviceProfileService,
            CacheInvalidationInitiatorService cacheInvalidator,
            ProfileJsonDatabaseService profileJsonDatabaseService
        )
        {
            _hostConfigurationRepository = hostConfigurationRepository;
            _hostRepository = hostRepository;
            _deviceProfileRepository = deviceProfileRepository;
            _deviceProfileService = deviceProfileService;
            _cacheInvalidator = cacheInvalidator;
            _profileJsonDatabaseService = profileJsonDatabaseService;
        }

        public async Task<IList<HostConfigurationModel>> GetCurrentConfiguration(int hostId)
        {
            var host = await _hostRepository.FindOne(hostId);
            if (host == null) throw new ArgumentException($"host not found for id {hostId}");

            var profileInfo = await _profileJsonDatabaseService.TryFindProfile(host.Model.Id, host.ProfileId, true).ConfigureAwait(false);
            if (profileInfo == null)
            {
                throw new VallalinNotFoundException(
                    $"Profile for model {host.Model.Name} with ID={host.Model.Id} and profile ID={host.ProfileId} not found");
            }

            var profile = await _deviceProfileRepository.GetProfileMetadataByHost(profileInfo, hostId).ConfigureAwait(false);
            var profileMetadata = profile;

            // Entries whose parameter or variable is no longer in the profile metadata map to null
            // and are dropped. Stale rows therefore never reach the caller.
            var hcList = await _hostConfigurationRepository.FindByHostId(hostId, false).ConfigureAwait(false);
            return
                hcList.Select(hc => HostConfigurationEntityToModel(profileMetadata, hc))
                    .Where(hcm => hcm != null)
                    .ToList();
        }

        /// <summary>
        /// Replaces the host's whole stored configuration with values from the given state. It
        /// silently does nothing if the host is gone, and logs an error if the profile is missing.
        /// </summary>
        public async Task SaveConfigurationForHost(int hostId, StateInfo state)
        {
            _log.Debug($"About to save configuration for host id {hostId}");

            // The cache is invalidated both before and after the write, so readers between the two
            // calls may see old or partial data. No stale cache survives the final write.
            _cacheInvalidator.NotifyHostConfigurationChanged();

            var host = await _hostRepository.FindOne(hostId);
            if (host == null)
            {
                return;
            }

            var profile = await _deviceProfileRepository.FindOne(host.ProfileId).ConfigureAwait(false);
            if (profile == null)
            {
                _log.Error($"Could not find profile with id {host.ProfileId}");
                return;
            }

            var parameters = await _deviceProfileService.GetParametersByHost(profile, hostId, Nature.Static)
                .ConfigureAwait(false);
            _log.Info($"Found {parameters.Count} configuration parameters for model {host.Model.Id} and profile {profile.Name}/{profile.Id}");
            var now = DateTime.UtcNow;

            // The new set is built before the old rows are deleted, so a failure while reading
            // block data leaves the existing configuration in place.
            var configuration = await CreateConfiguration(state, host, parameters, now).ConfigureAwait(false);

            _log.Debug($"About to delete old configuration for {host.Id}");
            await _hostConfigurationRepository.DeleteByHostId(host.Id).ConfigureAwait(false);

            _log.Debug($"About to save new configuration for {host.Id}");
            await _hostConfigurationRepository.Save(configuration).ConfigureAwait(false);

            _cacheInvalidator.NotifyHostConfigurationChanged();
        }

        /// <summary>
        /// Accepts the current values as the new reference for every stored parameter and resets
        /// each status to Normal. Each row is saved separately.
        /// </summary>
        public async Task SaveCurrentConfigurationForHost(int hostId)
        {
            _cacheInvalidator.NotifyHostConfigurationChanged();

            var host = await _hostRepository.FindOne(hostId);
            if (host == null)
            {
                return;
            }

            var now = DateTime.UtcNow;
            var hcList = await _hostConfigurationRepository.FindByHostId(hostId, true).ConfigureAwait(false);
            foreach (var conf in hcList)
            {
                conf.ReferenceValue = conf.CurrentValue;
                conf.ChangeDate = now;
                conf.Status = Common.Enums.HostStatus.Normal.ToString("G");
                await _hostConfigurationRepository.Save(conf).ConfigureAwait(false);
            }

            _cacheInvalidator.NotifyHostConfigurationChanged();
        }

        /// <summary>
        /// Makes one entry per parameter, even with no collected data. Those entries keep null
        /// values and a Normal status.
        /// </summary>
        public async Task<IList<HostConfigurationEntity>> CreateConfiguration(StateInfo state, HostEntity host,
            IList<DeviceModelParameterEntity> parameters, DateTime now)
        {
            var configuration = new List<HostConfigurationEntity>();
            var redisData = await _deviceProfileService.GetBlocksDataAsDbIdMap(host, state).ConfigureAwait(false);

            foreach (var parameter in parameters)
            {
                VariableStateInfo parameterData = null;

                if (redisData.ContainsKey(parameter.Id)) parameterData = redisData[parameter.Id];

                _log.Debug($"About to save parameter value for: var {parameter.VariableId}: {parameterData?.Name}='{parameterData?.Value}'");

                var hc = new HostConfigurationEntity
                {
                    Parameter = parameter,
                    HostId = host.Id,
                    ChangeDate = now,
                    Status = Common.Enums.HostStatus.Normal.ToString("G")
                };

                if (parameterData != null)
                {
                    // Reference and current start out equal, so a new snapshot shows no drift
                    // until the current value changes.
                    hc.ReferenceValue = parameterData.GetStringValue();
                    hc.CurrentValue = parameterData.GetStringValue();
                    hc.Status = parameterData.Status.ToString("G");
                }
                configuration.Add(hc);
                parameterData = null;
            }

            return configuration;
        }

        /// <summary>
        /// Returns null when the parameter or its variable is missing from the metadata, and the
        /// caller filters those out. Indexed parameters get a suffix: for index 2 the code becomes
        /// "Name_2" and the name becomes "Description (2)".
        /// </summary>
        private static HostConfigurationModel HostConfigurationEntityToModel(ProfileMetadata profileMetadata,
            HostConfigurationEntity entity)
        {
            if (profileMetadata.DeviceModelParameterMap.TryGetValue(entity.Parameter.Id,
                out var deviceModelParameterEntity))
            {
                if (profileMetadata.VariableInfoMap.TryGetValue(deviceModelParameterEntity.VariableId,
                    out var variableInfo))
                {
                    var hcm = new HostConfigurationModel
                    {
                        Id = entity.Id,
                        Parameter = new ConfigurationParameterModel
                        {
                            Id = deviceModelParameterEntity.Id,
                            VariableId = variableInfo.Id!.Value,
                            Code = variableInfo.Name + (deviceModelParameterEntity.Index.HasValue
                                ? "_" + deviceModelParameterEntity.Index
                                : ""),
                            Name = variableInfo.Description + (deviceModelParameterEntity.Index.HasValue
                                ? " (" + deviceModelParameterEntity.Index.Value + ")"
                                : ""),
                            wrongValueThreshold = 1
                        },
                        ReferenceValue = entity.ReferenceValue,
                        CurrentValue = entity.CurrentValue,
                        ChangeDate = entity.ChangeDate,
                        LastDate = entity.LastDate
                    };
                    return hcm;
                }
            }

            return null;
        }
    }
}
