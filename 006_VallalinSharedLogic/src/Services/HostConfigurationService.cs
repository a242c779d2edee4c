/*
 * Keeps per-host configuration rows that pair a reference value with the current value of each
 * configuration parameter. The profile path builds rows from Static-nature device model parameters
 * and Redis block data through the cached repository. The agent path works on rows carrying an
 * ArmParameter, adding and updating them from uploaded QuasaVo state through the uncached
 * repository. Writes are followed by a cache invalidation notification, and accepting current
 * values as reference also publishes a Redis message for the host. Reading maps each row to an API
 * model through the host's profile metadata.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Vallalin.Common.ApiModels;
using Vallalin.Common.Profile;
using Vallalin.Common.Exceptions;
using Vallalin.Dal.DB;
using Vallalin.Dal.DB.Entities;
using Vallalin.Dal.DB.Enums;
using Vallalin.Dal.Redis;
using Vallalin.Dal.Redis.Repositories;
using Vallalin.Dal.Repositories.DeviceProfile;
using Vallalin.Dal.Repositories.Host;
using Vallalin.Dal.Repositories.HostConfiguration;
using Vallalin.Inventory.Data.State;
using Arm = QuasaVo.Processor.State;
using log4net;

namespace Vallalin.SharedLogic.Services
{
    public class HostConfigurationService
    {
        private readonly IHostConfigurationRepository _hostConfigurationRepository;
        private readonly IHostRepository _hostRepository;
        private readonly IDeviceProfileRepository _deviceProfileRepository;
        private readonly DeviceProfileService _deviceProfileService;
        private readonly CacheInvalidationInitiatorService _cacheInvalidator;
        private readonly ProfileJsonDatabaseService _profileJsonDatabaseService;
        // the agent path reads and writes its rows without the cache: the Processor runs no cache invalidation
        private readonly HostConfigurationRepository _hostConfigurationRepositoryUncached;
        private readonly RedisPubSubRepository _redisPubSubRepository;
        private ILog _log = LogManager.GetLogger(typeof(HostConfigurationService));

        public HostConfigurationService(
            IHostConfigurationRepository hostConfigurationRepository,
            IHostRepository hostRepository,
            IDeviceProfileRepository deviceProfileRepository,
            DeviceProfileService deviceProfileService,
            CacheInvalidationInitiatorService cacheInvalidator,
            ProfileJsonDatabaseService profileJsonDatabaseService,
            HostConfigurationRepository hostConfigurationRepositoryUncached,
            RedisPubSubRepository redisPubSubRepository
        )
        {
            _hostConfigurationRepository = hostConfigurationRepository;
            _hostRepository = hostRepository;
            _deviceProfileRepository = deviceProfileRepository;
            _deviceProfileService = deviceProfileService;
            _cacheInvalidator = cacheInvalidator;
            _profileJsonDatabaseService = profileJsonDatabaseService;
            _hostConfigurationRepositoryUncached = hostConfigurationRepositoryUncached;
            _redisPubSubRepository = redisPubSubRepository;
        }

        /// <summary>
        /// Returns the host's rows as API models, dropping rows whose parameter or variable is
        /// absent from the profile metadata. An unknown host throws ArgumentException and a missing
        /// profile throws not found.
        /// </summary>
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

            var hcList = await _hostConfigurationRepository.FindByHostId(hostId, false).ConfigureAwait(false);
            return
                hcList.Select(hc => HostConfigurationEntityToModel(profileMetadata, hc))
                    .Where(hcm => hcm != null)
                    .ToList();
        }

        /// <summary>
        /// Replaces all rows of the host with rows built from state, whose reference and current
        /// values are both the value found in state. An unknown host or profile returns silently
        /// (the profile case is logged as an error). Invalidation is sent at the start and again
        /// after saving.
        /// </summary>
        public async Task SaveConfigurationForHost(int hostId, StateInfo state)
        {
            _log.Debug($"About to save configuration for host id {hostId}");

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

            var configuration = await CreateConfiguration(state, host, parameters, now).ConfigureAwait(false);

            _log.Debug($"About to delete old configuration for {host.Id}");
            // The old rows are deleted before the new ones are saved, so the host ends up with
            // only the new set.
            await _hostConfigurationRepository.DeleteByHostId(host.Id).ConfigureAwait(false);

            _log.Debug($"About to save new configuration for {host.Id}");
            await _hostConfigurationRepository.Save(configuration).ConfigureAwait(false);

            _cacheInvalidator.NotifyHostConfigurationChanged();
        }

        /// <summary>
        /// Accepts every current value as the new reference. Each row gets ReferenceValue =
        /// CurrentValue, status Normal and ChangeDate now, and rows are saved one at a time. An
        /// unknown host returns before anything is published.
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
            // the Processor recalculates the agent host's status against the new reference
            _redisPubSubRepository.Pub(HostRedisNotificationChannels.HostReferenceConfigurationUpdated, hostId);
        }

        /// <summary>
        /// The agent path's rows of the host.
        /// </summary>
        public async Task<IList<HostConfigurationEntity>> GetAll(int hostId) =>
            (await _hostConfigurationRepositoryUncached.FindByHostId(hostId, true).ConfigureAwait(false))
            .Where(x => x.ArmParameter != null).ToList();

        /// <summary>
        /// Reads from the uncached repository by variable id and, unlike GetAll, keeps rows without
        /// an ArmParameter.
        /// </summary>
        public Task<IList<HostConfigurationEntity>> GetAllByVarIds(ISet<long> variableIds) =>
            _hostConfigurationRepositoryUncached.FindByVariableIds(variableIds);

        /// <summary>
        /// One row per inventory parameter the host has reported: a parameter seen for the first time
        /// gets a row whose reference is its current value. Rows of this upload's parameters are
        /// Visited, the others (reported before, missing now) are not.
        /// </summary>
        public async Task<IList<HostConfigurationEntity>> UpdateConfiguration(Arm.StateInfo state,
            IList<VariableEntity> variables, IList<ParameterEntity> parameters, int hostId)
        {
            // GetAll keeps only rows with an ArmParameter, so the ArmParameter.Id comparisons
            // below never meet a null parameter.
            var configuration = await GetAll(hostId).ConfigureAwait(false);
            // Only variables whose Scope matches the Inventory enum name, in any letter case, can
            // create rows; they are keyed by id for the lookup below.
            var inventoryVariables = variables.Where(x => string.Equals(x.Scope, VariableScope.Inventory.ToString("G"),
                StringComparison.InvariantCultureIgnoreCase)).ToDictionary(x => x.Id);
            var now = DateTime.UtcNow;
            var toBeSaved = new List<HostConfigurationEntity>();

            // Example: rows exist for parameters 1 and 2, and this upload has 2 and 3, with 3 on
            // an inventory variable. Row 1 gets Visited=false, row 2 gets Visited=true, and the
            // loop below creates a row for 3.
            foreach (var hc in configuration)
            {
                hc.Visited = parameters.Any(x => x.Id == hc.ArmParameter.Id);
            }

            foreach (var parameter in parameters)
            {
                // Parameters that already have a row are skipped. New rows are appended to
                // configuration, so a parameter listed twice in the upload still gets only one
                // row.
                if (!inventoryVariables.TryGetValue(parameter.VariableId, out var variable)
                    || configuration.Any(x => x.ArmParameter.Id == parameter.Id))
                {
                    continue;
                }

                // When state has no data for the variable and index, both values stay null and the
                // status is Normal.
                var parameterData = Arm.StateInfoExtension.GetVariable(state, variable.GlobalUniqueId, parameter.Index);
                var hc = new HostConfigurationEntity
                {
                    ArmParameter = parameter,
                    HostId = hostId,
                    ReferenceValue = parameterData?.Value?.ToString(),
                    CurrentValue = parameterData?.Value?.ToString(),
                    ChangeDate = now,
                    Status = (parameterData?.Status ?? Common.Enums.HostStatus.Normal).ToString("G"),
                    Visited = true
                };
                toBeSaved.Add(hc);
                configuration.Add(hc);
            }

            // Only the new rows are saved here; the Visited values set above are returned with the
            // list but not written by this method.
            if (toBeSaved.Count > 0)
            {
                await _hostConfigurationRepositoryUncached.Save(toBeSaved).ConfigureAwait(false);
                _cacheInvalidator.NotifyHostConfigurationChanged();
            }

            return configuration;
        }

        /// <summary>
        /// Takes value and calculated status of this upload's parameters into the host's rows;
        /// ChangeDate moves when either changes, LastDate on every upload.
        /// </summary>
        public async Task UpdateCurrentValueConfiguration(Arm.StateInfo state, IList<VariableEntity> variables,
            IList<ParameterEntity> parameters, int hostId)
        {
            var now = DateTime.UtcNow;
            var toBeSaved = new List<HostConfigurationEntity>();
            // A row is updated only when this upload carries its parameter, that parameter's
            // variable and state data for them. Other rows keep their values and LastDate.
            // Variables are not filtered by scope here.
            foreach (var hc in await GetAll(hostId).ConfigureAwait(false))
            {
                var parameter = parameters.FirstOrDefault(x => x.Id == hc.ArmParameter.Id);
                // When parameter is null no variable id matches, so variable is null and the row
                // is skipped.
                var variable = variables.FirstOrDefault(x => x.Id == parameter?.VariableId);
                var parameterData = variable == null ? null : Arm.StateInfoExtension.GetVariable(state, variable.GlobalUniqueId, parameter.Index);
                if (parameterData == null)
                {
                    continue;
                }

                var value = parameterData.Value?.ToString();
                var status = parameterData.Status.ToString("G");
                // Example: a stored "5"/Normal and an upload of "5"/Normal keep ChangeDate and
                // only move LastDate; an upload of "6" moves both.
                if (hc.CurrentValue != value || hc.Status != status)
                {
                    hc.ChangeDate = now;
                }

                hc.CurrentValue = value;
                hc.Status = status;
                hc.LastDate = now;
                toBeSaved.Add(hc);
            }

            if (toBeSaved.Count > 0)
            {
                await _hostConfigurationRepositoryUncached.Save(toBeSaved).ConfigureAwait(false);
                _cacheInvalidator.NotifyHostConfigurationChanged();
            }
        }

        /// <summary>
        /// Builds unsaved rows, one per parameter, from the host's Redis block data keyed by
        /// parameter database id; the caller saves them. A parameter without data gets null values,
        /// status Normal and ChangeDate now.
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
        /// Returns null when the row's parameter id is not in DeviceModelParameterMap or its
        /// variable id is not in VariableInfoMap; GetCurrentConfiguration filters these nulls out.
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
