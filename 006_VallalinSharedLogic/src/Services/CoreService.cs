/*
 * Turns each host's polling result into a host status and publishes status-change events over
 * Redis when that status differs from the last one seen. ProcessHostStatus drives the flow: for
 * collected data it checks every block variable against sensor ranges and the saved reference
 * configuration, re-collects suspicious values up to a fixed number of attempts, and picks one
 * attempt per flagged parameter; for other results it derives the status from chassis or child
 * statuses. It then saves the state JSON, persists configuration, builds reasons by diffing
 * against the in-memory previous status, and updates host fields and polling status. The maps
 * _oldStatuses, _hostsNewDataReady and _addedHosts are shared by all calls on one instance, and
 * _addedHosts is fed by a Redis subscription made in the constructor.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Configuration;
using System.Linq;
using System.Threading.Tasks;
using Vallalin.Common.ApiModels;
using Vallalin.Common.ApiModels.Host;
using Vallalin.Common.Enums;
using Vallalin.Common.Events;
using Vallalin.Common.Extensions;
using Vallalin.Common.Ipmi;
using Vallalin.Common.Scripting;
using Vallalin.Common.Utils;
using Vallalin.Dal.DB.Entities;
using Vallalin.Dal.Redis.Repositories;
using Vallalin.Dal.Repositories;
using Vallalin.Dal.Repositories.DeviceProfile;
using Vallalin.Dal.Repositories.Host;
using Vallalin.Dal.Repositories.HostConfiguration;
using Vallalin.Dal.TextTemplates.HostEvents;
using Vallalin.Inventory.Data;
using Vallalin.Inventory.Data.State;
using Vallalin.Inventory.Data.State.Extensions;
using Vallalin.SharedLogic.Events;
using Vallalin.SharedLogic.Events.Redis;
using Vallalin.SharedLogic.Polling;
using Vallalin.SharedLogic.Services.HostNotification;
using log4net;
using Newtonsoft.Json.Linq;
using Nito.AsyncEx;
using Vallalin.Dal.DB;
using Vallalin.Dal.DB.Enums;
using ValueType = Vallalin.Common.Enums.ValueType;

namespace Vallalin.SharedLogic.Services
{
    /// <summary>
    /// Change detection compares against _oldStatuses held in this instance, so a host's first poll
    /// seen by a given instance is always treated as a change and goes through the start-monitoring
    /// path of GetStatusReasons.
    /// </summary>
    public class CoreService
    {
        private readonly IDeviceProfileRepository _deviceProfileRepository;
        private readonly IHostConfigurationRepository _hostConfigurationRepository;
        private readonly StateJsonRedisRepository _stateJsonRedisRepository;
        private readonly HostService _hostService;
        private readonly SensorRangeService _sensorRangeService;
        private readonly IHostRepository _hostRepository;
        private readonly EventBus _eventBus;
        private readonly RedisPubSubRepository _redisPubSubRepository;
        private readonly HostConfigurationService _hostConfigurationService;
        private readonly CacheInvalidationInitiatorService _cacheInvalidator;
        private readonly HostEventMessageBuilder _hostEventMessageBuilder;
        private readonly DeviceProfileService _deviceProfileService;
        private readonly HostRedisNotificationService _hostRedisNotificationService;
        /// <summary>
        /// Read once when the type initializes and defaults to 1 when the setting is absent; a
        /// non-numeric value makes int.Parse throw. With a step of 3, CanNotifyAboutNewDataReady
        /// lets a host's NewDataReadyEvent through on polls 1, 4, 7 and so on; with 1 it goes out
        /// on every poll.
        /// </summary>
        private readonly static int NewDataReadyStep = ConfigurationManager.AppSettings["NewDataReadyStep"] != null ? int.Parse(ConfigurationManager.AppSettings["NewDataReadyStep"]) : 1;

        /// <summary>
        /// A factory rather than one engine: IsPresent asks it for a new engine on every
        /// presence-condition evaluation.
        /// </summary>
        private readonly Func<IVallalinScriptEngine> _vallalinScriptEngine;

        private readonly ILog _log = LogManager.GetLogger(typeof(CoreService));
        /// <summary>
        /// Last aggregated status per host id, including its per-sensor results. It is the baseline
        /// for OldAndNewStatusesAreDifferent, for the reasons in GetStatusReasons and for the
        /// re-collect decision in CheckEitherVariableHasToBeReCollected. A host has no entry until
        /// one of its polls has been stored here.
        /// </summary>
        private readonly ConcurrentDictionary<int, AggregatedStatus> _oldStatuses = new ConcurrentDictionary<int, AggregatedStatus>();
        /// <summary>
        /// Per-host poll counter used only by CanNotifyAboutNewDataReady to thin out
        /// NewDataReadyEvent publications.
        /// </summary>
        private readonly ConcurrentDictionary<int, long> _hostsNewDataReady = new ConcurrentDictionary<int, long>();
        /// <summary>
        /// Host ids, as strings, received on the HostAddedOrUpdated channel. GetStatusReasons
        /// removes an id when it turns it into the host-added start-monitoring reason or when it
        /// skips a passive chassis.
        /// </summary>
        private readonly ConcurrentDictionary<string, string> _addedHosts = new ConcurrentDictionary<string, string>();

        public CoreService(
            IDeviceProfileRepository deviceProfileRepository, IHostConfigurationRepository hostConfigurationRepository, StateJsonRedisRepository stateJsonRedisRepository,
            HostService hostService, SensorRangeService sensorRangeService, IHostRepository hostRepository, EventBus eventBus,
            RedisPubSubRepository redisPubSubRepository, HostConfigurationService hostConfigurationService, CacheInvalidationInitiatorService cacheInvalidator,
            HostEventMessageBuilder hostEventMessageBuilder, DeviceProfileService deviceProfileService, 
            HostRedisNotificationService hostRedisNotificationService, Func<IVallalinScriptEngine> vallalinScriptEngine)
        {
            _deviceProfileRepository = deviceProfileRepository;
            _hostConfigurationRepository = hostConfigurationRepository;
            _stateJsonRedisRepository = stateJsonRedisRepository;
            _hostService = hostService;
            _sensorRangeService = sensorRangeService;
            _hostRepository = hostRepository;
            _eventBus = eventBus;
            _redisPubSubRepository = redisPubSubRepository;
            _hostConfigurationService = hostConfigurationService;
            _cacheInvalidator = cacheInvalidator;
            _hostEventMessageBuilder = hostEventMessageBuilder;
            _deviceProfileService = deviceProfileService;
            _hostRedisNotificationService = hostRedisNotificationService;
            _vallalinScriptEngine = vallalinScriptEngine;
            // Subscribing here means HostAddedOrUpdated messages start filling _addedHosts as soon
            // as the service is built, so the first status of a freshly added host can be reported
            // as an addition rather than a generic monitoring start.
            _redisPubSubRepository.Sub<string>(CacheInvalidationRedisChannels.HostAddedOrUpdated, OnHostAdded);
        }

        /// <summary>
        /// Computes the final status for one poll and performs every side effect: Redis state save,
        /// configuration persistence, change event, old-status bookkeeping, host field update and
        /// polling status. reCollectData is invoked without a null check, so callers must supply it
        /// whenever the first attempt can flag variables for re-collection. startMillis is only
        /// forwarded to SetHostPollingStatus.
        /// </summary>
        public async Task<HostStatus> ProcessHostStatus(HostEntity host, CollectedHostResult collectedHostResult, DynamicCompensationSettingsModel dynamicCompensationSettings, long? startMillis = null, 
            Func<Dictionary<string, HashSet<VarToBeReCollected>>, CollectedDeviceData, DynamicCompensationSettingsModel, Task<StateInfo>> reCollectData = null)
        {
            // Starts from the collector's own verdict and exception flag; sensor results are added
            // only on the Collected path.
            var newStatus = new AggregatedStatus(collectedHostResult.HostStatus, collectedHostResult.Exception);

            _log.Debug($"start calculating status for {host.Id}:{host.IpAddress}, status {newStatus.HostStatus:G}");

            // Only Collected goes through variable-level checks; every other status goes to
            // CalculateStatusWithoutCollectorData.
            if (newStatus.HostStatus.Equals(HostStatus.Collected))
            {
                // Published before any status is calculated, so subscribers receive the state as
                // collected, not the state with statuses filled in.
                if (CanNotifyAboutNewDataReady(host.Id))
                {
                    await _eventBus.Publish(new NewDataReadyEvent(host.Id, collectedHostResult.State))
                        .ConfigureAwait(false);
                }
                // Loaded once per poll and shared by every attempt, so all attempts compare
                // against the same reference values and the same entity instances that the
                // deferred saves later modify.
                var configurationMap = await GetConfigurationMap(host).ConfigureAwait(false);


                // Each CalculateStatus call appends one attempt to this accumulator. Variables are
                // flagged only on the first attempt, so the loop runs once when nothing is
                // flagged, and otherwise exactly three times: attempt 1 flags, then attempts 2 and
                // 3 follow two re-collections until RetryCount exceeds 2.
                StatusCalculationResult statusCalculationResult = new StatusCalculationResult();
                while (!statusCalculationResult.IsReady)
                {
                    // RetryCount counts finished attempts, so a positive value here means this
                    // pass is a re-calculation.
                    if (statusCalculationResult.RetryCount > 0)
                    {
                        _log.Info($"Status re-calculation for host {host.Id}");
                    }
                    await CalculateStatus(host, newStatus, collectedHostResult.State, collectedHostResult.Data, statusCalculationResult, configurationMap).ConfigureAwait(false);
                    if (!statusCalculationResult.IsReady)
                    {
                        // Statuses.Last() is the device status from the attempt just finished.
                        _log.Info($"Addition status calculation result for host {host.Id} is {statusCalculationResult.Statuses.Last():G}");
                        // Waits before re-collecting; the wait is derived from the configured
                        // retry timeout and the number of attempts so far.
                        await DynamicCompensation.Delay(dynamicCompensationSettings.RetryTimeoutInMs, statusCalculationResult.RetryCount, retryTimeout => _log.Debug($"Retry for {host.Id}, retryTimeout: {retryTimeout}, status: {collectedHostResult.State.Monitoring.DeviceStatus}")).ConfigureAwait(false);
                        // Re-reads only the flagged variables, grouped by block, on top of the
                        // originally collected data; the returned state replaces the one the next
                        // attempt checks. The flagged set is never cleared, so every re-collection
                        // asks for the same variables.
                        var stateInfo = await reCollectData(statusCalculationResult.BlocksWithVarsToBeReCollected, collectedHostResult.Data, dynamicCompensationSettings).ConfigureAwait(false);
                        collectedHostResult.State = stateInfo;
                    }
                }

                // Only the first attempt's deferred configuration writes are run; writes queued by
                // later attempts are discarded. Corrections coming from later attempts are saved
                // by the next step instead.
                var hostConfigurationReferenceValueUpdateTasks = statusCalculationResult.UpdateHostConfigurationCurrentValues[0].Select(x => x()).ToList();
                await hostConfigurationReferenceValueUpdateTasks.WhenAll().ConfigureAwait(false);

                // For each parameter flagged on the first attempt, picks one attempt's result and
                // folds it back into attempt 0, which may replace Statuses[0] and the first
                // StateInfo's variable values and statuses.
                await ActualizeStatusesAndReferenceValuesTakingIntoAccountDynamicCompensation(statusCalculationResult, configurationMap).ConfigureAwait(false);

                // Fires the cache-invalidation notification only when the first attempt saw a
                // configuration value change.
                statusCalculationResult.NotifyHostConfigurationChanged[0]();

                // Attempt 0, after the corrections above, is the one that becomes the host's
                // status, sensor set and stored state.
                newStatus.HostStatus = statusCalculationResult.Statuses[0];
                newStatus.SensorsStatuses = statusCalculationResult.SensorsStatusesList[0];
                var targetStateInfo = statusCalculationResult.StateInfos[0];
                collectedHostResult.State = targetStateInfo;
                // The state saved to Redis is the first attempt's StateInfo, now carrying computed
                // variable, block and device statuses.
                await _stateJsonRedisRepository.SaveSafe(host.Id, targetStateInfo.ToJson()).ConfigureAwait(false);
            }
            else
            {
                // No sensor results are produced on this path, so newStatus.SensorsStatuses stays
                // empty.
                newStatus.HostStatus = await CalculateStatusWithoutCollectorData(host, collectedHostResult).ConfigureAwait(false);
            }


            // Persisted status, used as the old status whenever this instance has no entry for the
            // host in _oldStatuses.
            var prevStatus = await _hostService.GetCollectorStatus(host).ConfigureAwait(false);

            // Runs for every result, but SaveConfigurationIfNeededAndPossible itself skips
            // unavailable statuses.
            await SaveConfigurationIfNeededAndPossible(host, collectedHostResult, newStatus).ConfigureAwait(false);
            _log.Debug($"save configuration for {host.Id} complete");

            _log.Debug($"calc status, stage 1 for {host.Id} complete");
            // Compares against the in-memory status before it is overwritten further down, so the
            // event's old status and the reasons still describe the previous poll.
            if (OldAndNewStatusesAreDifferent(host, newStatus))
            {
                _log.Info("STATUS IS CHANGED FROM " + (_oldStatuses.ContainsKey(host.Id)
                    ? _oldStatuses[host.Id].HostStatus.ToString("G")
                    : prevStatus.Status + " TO " + newStatus.HostStatus.ToString("G") + " FOR " + host.IpAddress));

                // Reasons are built from the difference between _oldStatuses and newStatus; an
                // empty list still leads to an event with no messages.
                var statusReasons = await GetStatusReasons(host, newStatus, collectedHostResult).ConfigureAwait(false);
                var targetHost = host;

                // Hosts fed from an external data source that have a parent report their status
                // change under the parent's id.
                if (host.Model.GetDataSource() == DataSource.External && host.ParentHostId != null)
                {
                    targetHost = await _hostService.GetHostById(host.ParentHostId.Value).ConfigureAwait(false);
                }

                // A parent that cannot be found yields null here, and no event is published.
                if (targetHost != null)
                {
                    var messages = new List<HostStatusChangedEventMessage>();
                    foreach (var statusReason in statusReasons)
                    {
                        // One message per reason, carrying its short and full text, whether to
                        // skip the host status, the subscription event, the parameter status and
                        // the parameter code.
                        var msg = new HostStatusChangedEventMessage(statusReason.ShortDescription, statusReason.Description,
                            statusReason.SkipHostStatus, statusReason.SubscriptionEvent, statusReason.Status, statusReason.ParameterCode);
                        messages.Add(msg);
                    }

                    // The old status comes from memory when available; otherwise the persisted
                    // string is parsed case-insensitively, and Enum.Parse throws if it is not a
                    // HostStatus name.
                    _redisPubSubRepository.Pub(EventType.EVENT_HOST_STATUS_CHANGED,
                        new HostStatusChangedEvent(targetHost.Id,
                            _oldStatuses.ContainsKey(host.Id) ? _oldStatuses[host.Id].HostStatus : Enum.Parse<HostStatus>(prevStatus.Status, true),
                            newStatus.HostStatus, messages));
                }
            }

            // For statuses that carry sensor results, obsolete events are marked inactive and the
            // whole new aggregate, including its sensor set, becomes the baseline for the next
            // poll.
            if (newStatus.HostStatus == HostStatus.Collected || newStatus.HostStatus == HostStatus.Critical || newStatus.HostStatus == HostStatus.OK || newStatus.HostStatus == HostStatus.NonCritical)
            {
                await _hostService.MarkObsoleteEventsInActive(host.Id, newStatus);
                _oldStatuses.AddOrUpdate(host.Id, newStatus, (i, set) => _oldStatuses[i] = newStatus);
            }
            else if (newStatus.HostStatus != HostStatus.CollectorFail)
            {
                _oldStatuses.AddOrUpdate(host.Id, newStatus, (i, set) => {
                    _oldStatuses[i].HostStatus = newStatus.HostStatus;
                    _oldStatuses[i].Exception = newStatus.Exception;
                    return _oldStatuses[i];
                });
            }

            _log.Debug($"calc status, stage 2 for {host.Id} complete");

            // Runs after the change event, so host.State is still the previous value while reasons
            // are built and is updated here.
            await UpdateHostParameters(host, collectedHostResult.State, newStatus.HostStatus).ConfigureAwait(false);
            await _hostService.SetHostPollingStatus(host, newStatus.HostStatus, collectedHostResult.Message, startMillis).ConfigureAwait(false);
            _log.Debug($"setup polling status for {host.Id} complete");

            return newStatus.HostStatus;
        }

        /// <summary>
        /// Handles a CollectorFail result separately: publishes one status-changed event with a
        /// single collector-fail message and records the new status. Nothing happens when the
        /// result is not CollectorFail, or when the stored status is already CollectorFail, so
        /// repeated failures produce one event per transition.
        /// </summary>
        public void NotifyAboutStatusChangedFromAnyToCollectorFail(int hostId, HostStatus prevHostStatus, CollectedHostResult result)
        {
            if (result.HostStatus == HostStatus.CollectorFail)
            {
                // TryGetValue leaves oldSet null when the host has no entry, which makes the next
                // line fall back to prevHostStatus.
                if (!_oldStatuses.TryGetValue(hostId, out var oldSet) || oldSet.HostStatus != result.HostStatus)
                {
                    var newAggregatedStatus = new AggregatedStatus(result.HostStatus, result.Exception);
                    var oldHostStatus = oldSet?.HostStatus ?? prevHostStatus;

                    // An existing entry keeps its sensor set and only has status and exception
                    // replaced; a missing one gets a new aggregate with an empty sensor set.
                    _oldStatuses.AddOrUpdate(hostId, newAggregatedStatus, (i, set) => {
                        _oldStatuses[i].HostStatus = newAggregatedStatus.HostStatus;
                        _oldStatuses[i].Exception = newAggregatedStatus.Exception;
                        return _oldStatuses[i];
                    });

                    // The message is always published for the host itself, without the parent
                    // redirection used for external hosts in ProcessHostStatus.
                    var messages = new List<HostStatusChangedEventMessage>() {
                        new HostStatusChangedEventMessage(_hostEventMessageBuilder.BuildCollectorFailShortMessage(),
                            _hostEventMessageBuilder.BuildCollectorFailFullMessage(), false, SubscriptionEvents.HOST_STATUS_CHANGED_TO_COLLECTOR_FAIL)
                    };

                    _redisPubSubRepository.Pub(EventType.EVENT_HOST_STATUS_CHANGED,
                        new HostStatusChangedEvent(hostId, oldHostStatus, result.HostStatus, messages));
                }
            }
        }

        /// <summary>
        /// Builds a map from block name to variable name to a Parameter holding the variable's
        /// description, covering every API variable of every block of the profile. An unknown
        /// profile id yields an empty map rather than an error.
        /// </summary>
        public async Task<Dictionary<string, Dictionary<string, Parameter>>> GetVariablesByProfileId(int profileId)
        {
            var resultMap = new Dictionary<string, Dictionary<string, Parameter>>();

            var profile = await _deviceProfileRepository.FindOne(profileId).ConfigureAwait(false);
            if(profile == null)
            {
                return resultMap;
            }

            var blocks = await _deviceProfileRepository.GetBlocksByProfileId(profile.Id).ConfigureAwait(false);

            // Blocks and their variables are read one repository call at a time, so the cost grows
            // with the number of blocks.
            foreach (var aob in blocks)
            {
                var variables = new Dictionary<string, Parameter>();
                var apiVars = await _deviceProfileRepository.GetApiVariablesFromBlock(aob.Id).ConfigureAwait(false);
                foreach (var v in apiVars)
                {
                    variables.AddOrUpdate(v.Name, new Parameter(v.Description));
                }
                resultMap.AddOrUpdate(aob.Name, variables);
            }
            return resultMap;
        }

        /// <summary>
        /// Returns the parameter entities for this host behind every API variable of the given
        /// nature in the host's profile. A host whose profile is not found yields an empty list;
        /// one repository call is made per block and per matching variable.
        /// </summary>
        public async Task<List<DeviceModelParameterEntity>> GetAllParametersFromHost(HostEntity host, Nature nature)
        {
            var paramList = new List<DeviceModelParameterEntity>();

            var prof  = await _deviceProfileRepository.FindOne(host.ProfileId).ConfigureAwait(false);
            if (prof != null)
            {
                var blocks = await _deviceProfileRepository.GetBlocksByProfileId(prof.Id).ConfigureAwait(false);
                foreach (var block in blocks)
                {
                    var apiVars = await _deviceProfileRepository.GetApiVariablesFromBlock(block.Id).ConfigureAwait(false);
                    foreach (var variable in apiVars)
                    {
                        if (variable.GetNature() == nature)
                        {
                            var parameters = await _deviceProfileRepository
                                .GetAllParametersFromApiVariable(variable.Id, host.Id).ConfigureAwait(false);
                            paramList.AddRange(parameters);
                        }
                    }
                }
            }
            return paramList;
        }

        #region Внутренние методы

        /// <summary>
        /// One status attempt: fetches the host's sensor ranges (creating them if needed),
        /// refreshes their automatic thresholds from the collected IPMI data, then runs the
        /// synchronous checks. The checks themselves compare against the manual thresholds only.
        /// </summary>
        private async Task CalculateStatus(HostEntity host, AggregatedStatus newStatus, StateInfo stateInfo, CollectedDeviceData collectedData, StatusCalculationResult statusCalculationResult, Dictionary<long, HostConfigurationEntity> configurationMap)
        {
            var sensorRanges = await _sensorRangeService.GetOrCreate(host.Id).ConfigureAwait(false);

            await UpdateSensorRanges(sensorRanges, collectedData).ConfigureAwait(false);

            CalculateStatusImpl(host, newStatus, stateInfo, sensorRanges, configurationMap, statusCalculationResult);
        }

        /// <summary>
        /// Indexes the host's configuration rows by parameter id. When a parameter has several rows
        /// the one with the highest row Id wins, whatever order the repository returns: rows 5 and
        /// 9 for parameter 42 leave row 9 in the map.
        /// </summary>
        private async Task<Dictionary<long, HostConfigurationEntity>> GetConfigurationMap(HostEntity host)
        {
            var configuration = await _hostConfigurationRepository.FindByHostId(host.Id, true).ConfigureAwait(false);
            var configurationMap = new Dictionary<long, HostConfigurationEntity>();

            foreach (var cfg in configuration)
            {
                if (configurationMap.ContainsKey(cfg.Parameter.Id))
                {
                    var cfgOld = configurationMap[cfg.Parameter.Id];
                    if (cfgOld.Id < cfg.Id)
                    {
                        configurationMap[cfg.Parameter.Id] = cfg;
                    }
                }
                else
                {
                    configurationMap.Add(cfg.Parameter.Id, cfg);
                }
            }

            return configurationMap;
        }

        /// <summary>
        /// Status for any result other than Collected. A Normal chassis goes through
        /// GetChassisStatus, which returns OK unless its model marks block status as calculated,
        /// even when the collector reported something else; other hosts keep the collector status,
        /// raised by their software children. The result is written into the state and saved to
        /// Redis.
        /// </summary>
        private async Task<HostStatus> CalculateStatusWithoutCollectorData(HostEntity host, CollectedHostResult collectedHostResult)
        {
            var deviceStatus = collectedHostResult.HostStatus;

            var chassisType = host.Model.GetChassisType();
            if (chassisType == ChassisType.Normal)
            {
                deviceStatus = GetChassisStatus(host, collectedHostResult.State, deviceStatus);
            }
            else
            {
                var softwareStatuses = collectedHostResult.State.SoftwareList
                    .Select(x => x.Monitoring.DeviceStatus).ToList();
                deviceStatus = AdjustDeviceStatusUsingChildStatuses(softwareStatuses, deviceStatus);
            }

            collectedHostResult.State.Monitoring.DeviceStatus = deviceStatus;
            await _stateJsonRedisRepository.SaveSafe(host.Id, collectedHostResult.State.ToJson()).ConfigureAwait(false);
            return deviceStatus;
        }

        /// <summary>
        /// Copies the IPMI thresholds into the automatic fields of the matching sensor ranges:
        /// LowCritical to CriticalMinAuto, UpperCritical to CriticalMaxAuto, LowNonCritical to
        /// WarningMinAuto and UpperNonCritical to WarningMaxAuto. Only variables with an id that
        /// already has a range are considered, and all changed ranges are saved in one call.
        /// </summary>
        private Task UpdateSensorRanges(Dictionary<int, SensorRangeEntity> sensorRanges, CollectedDeviceData collectedData)
        {
            var affectedSensorRanges = new List<SensorRangeEntity>();

            foreach (var kvp in collectedData.Data)
            {
                foreach (var variableData in kvp.Value)
                {
                    if (variableData.Var.Id != null && sensorRanges.TryGetValue(variableData.Var.Id.Value, out var sensorRange))
                    {
                        var sensor = variableData.Data?.IpmiSensorData;
                        if (sensor == null)
                        {
                            break;
                        }

                        var changed = false;

                        var comparer = Comparer<double?>.Default;

                        // Comparer<double?>.Default treats two nulls as equal and null as smaller
                        // than any number, so a threshold that vanishes, such as 80 becoming null,
                        // counts as a change and clears the automatic field, while null staying
                        // null does not.
                        if (comparer.Compare(sensor?.LowCritical, sensorRange.CriticalMinAuto) != 0)
                        {
                            sensorRange.CriticalMinAuto = sensor?.LowCritical;
                            changed = true;
                        }

                        if (comparer.Compare(sensor?.UpperCritical, sensorRange.CriticalMaxAuto) != 0)
                        {
                            sensorRange.CriticalMaxAuto = sensor?.UpperCritical;
                            changed = true;
                        }

                        if (comparer.Compare(sensor?.LowNonCritical, sensorRange.WarningMinAuto) != 0)
                        {
                            sensorRange.WarningMinAuto = sensor?.LowNonCritical;
                            changed = true;
                        }

                        if (comparer.Compare(sensor?.UpperNonCritical, sensorRange.WarningMaxAuto) != 0)
                        {
                            sensorRange.WarningMaxAuto = sensor?.UpperNonCritical;
                            changed = true;
                        }

                        if (changed)
                        {
                            affectedSensorRanges.Add(sensorRange);
                        }
                    }
                }
            }

            // No save call is made when no threshold moved.
            if (affectedSensorRanges.Any())
            {
                return _sensorRangeService.Save(affectedSensorRanges);
            }

            return Task.CompletedTask;
        }

        /// <summary>
        /// One pass over the state: sets each checked variable's status, each block and list item
        /// summary, and the device status, and adds every check result to
        /// newStatus.SensorsStatuses. Configuration writes are queued as closures rather than run.
        /// The attempt's status, sensor set, state, queued writes and notification are then
        /// appended to statusCalculationResult, and newStatus.SensorsStatuses is reset for the next
        /// attempt.
        /// </summary>
        private void CalculateStatusImpl(
            HostEntity host, AggregatedStatus newStatus, StateInfo stateInfo, Dictionary<int, SensorRangeEntity> sensorRanges,
            Dictionary<long, HostConfigurationEntity> configurationMap, StatusCalculationResult statusCalculationResult)
        {
            // Statuses are only ever raised with the > operator, so the HostStatus enum order
            // decides which status is worse.
            var objectBlockStatus = HostStatus.OK;
            var configurationChanged = false;
            var updateHostConfigurationCurrentValue = new List<Func<Task>>();

            var chassisType = host.Model.GetChassisType();
            // A Normal chassis skips every variable check, so it produces no sensor results and no
            // re-collect flags.
            if (chassisType == ChassisType.Normal)
            {
                objectBlockStatus = GetChassisStatus(host, stateInfo, objectBlockStatus);
            }
            else
            {
                //проверка блоков с переменными - objectBlock
                foreach (var objectBlock in stateInfo.ObjectBlocks)
                {
                    // значения статуса текущего блока
                    var objectBlockStatusTmp = HostStatus.OK;

                    // храним результаты проверки значений датчиков в блоке
                    var objectBlockSensorsStatus = new List<StatusCheckResult>();

                    //неверный tray_ref
                    if (host.HostType.Name == "storage" || host.HostType.Name == HostTypeNames.JBOD)
                    {
                        // Applies only to storage and JBOD hosts. A block with an invalid tray
                        // reference gets one synthetic Critical result built from the first
                        // variable marked invalid, and that result is recorded even when the block
                        // is not processed further.
                        if (objectBlock.IsTrayRefValid() == false)
                        {
                            //рукодельный запрос transpose tray_ref
                            var r = objectBlock.Variables.First(x => x.Internal.IsValidTrayRef == false);

                            // No parameter name is given, so its ParameterCode is
                            // "BlockName--Index"; with Index null and block "disks" that is
                            // "disks--".
                            var sensorStatus = new StatusCheckResult(r.Internal.ParameterId, null, HostStatus.Critical,
                                true, objectBlock.Summary.BlockDescription, objectBlock.Summary.BlockName, Nature.Unknown,
                                null, null, null, null, null, null, false, null, null)
                            { InvalidTrayRef = true };

                            //запоминаем для минимизации логов
                            newStatus.SensorsStatuses.Add(sensorStatus);
                            // Also kept in the block's list so it receives the block status string
                            // below.
                            objectBlockSensorsStatus.Add(sensorStatus);
                            objectBlockStatusTmp = HostStatus.Critical;
                        }
                    }

                    //статус проверяется
                    if (objectBlock.Summary.Internal.MayBeProcessed && IsPresent(objectBlock.Summary.View, objectBlock.Variables))
                    {
                        // IsValidTrayRef is nullable: true and null pass, only false is excluded,
                        // because those variables were already reported by the synthetic result
                        // above.
                        foreach (var variable in objectBlock.Variables.Where(x => x.Internal.IsValidTrayRef != false))
                        {
                            //максимальный статус для переменной
                            var variableStatus = HostStatus.OK;

                            // TryGetValue leaves sensorRange null when the variable has no range,
                            // and GetDynamicParameterStatus then keeps the variable's own status.
                            if (variable.Internal.Nature == Nature.Dynamic)
                            {
                                // Проверка виртуального датчика на выход за критические и ворнинг значения
                                sensorRanges.TryGetValue(variable.Internal.Id.Value, out var sensorRange);

                                var sensorStatus = GetDynamicParameterStatus(
                                    sensorRange,
                                    variable,
                                    objectBlock.Summary.BlockDescription,
                                    objectBlock.Summary.BlockName,
                                    null,
                                    null);

                                newStatus.SensorsStatuses.Add(sensorStatus);
                                objectBlockSensorsStatus.Add(sensorStatus);
                                if (sensorStatus.Status > variableStatus)
                                {
                                    variableStatus = sensorStatus.Status;
                                }

                                // Must run after the result is built, because it may set ReCollect
                                // on it.
                                CheckEitherVariableHasToBeReCollected(host, sensorStatus, statusCalculationResult, objectBlock.Summary.BlockName, variable);
                            }

                            if (variable.Internal.Nature == Nature.Static)
                            {
                                var sensorStatus = GetStaticParameterStatus(
                                    configurationMap,
                                    variable,
                                    objectBlock.Summary.BlockDescription,
                                    objectBlock.Summary.BlockName,
                                    null,
                                    null,
                                    updateHostConfigurationCurrentValue,
                                    host.TrackReferenceConfig);

                                // Once any static check reports a changed current value, the flag
                                // stays true for the rest of the attempt.
                                configurationChanged = configurationChanged || sensorStatus.ConfigurationChanged;

                                newStatus.SensorsStatuses.Add(sensorStatus);
                                objectBlockSensorsStatus.Add(sensorStatus);
                                if (sensorStatus.Status > variableStatus)
                                {
                                    variableStatus = sensorStatus.Status;
                                }

                                CheckEitherVariableHasToBeReCollected(host, sensorStatus, statusCalculationResult, objectBlock.Summary.BlockName, variable);
                            }

                            //статус всего блока - максимальный из статусов переменных
                            if (variableStatus > objectBlockStatusTmp)
                            {
                                objectBlockStatusTmp = variableStatus;
                            }

                            // Overwrites whatever GetDynamicParameterStatus set on the variable
                            // with the status chosen here.
                            variable.Status = variableStatus;
                        }
                        // The block summary is the worst variable status, or Critical after an
                        // invalid tray reference even if all variables are OK.
                        objectBlock.Summary.Status = objectBlockStatusTmp;
                        // если проверялся объектный блок, выведем его обобщённый статус
                        foreach (var queryParameter in objectBlockSensorsStatus)
                        {
                            // Results start with BlockStatus "OK" from their constructor; this
                            // stamps the block's final status onto each of them for the event
                            // messages.
                            queryParameter.BlockStatus = objectBlockStatusTmp.ToString("G");
                        }
                    }
                    else
                    {
                        // An unprocessed block keeps its stored summary, which can still raise the
                        // device status.
                        if (objectBlock.Summary.Status > objectBlockStatusTmp)
                        {
                            objectBlockStatusTmp = objectBlock.Summary.Status;
                        }
                    }

                    // обновляем максимальный статус
                    if (objectBlockStatusTmp > objectBlockStatus) objectBlockStatus = objectBlockStatusTmp;
                }

                // List blocks are checked item by item; unlike object blocks, the processing and
                // presence decision is made per item.
                foreach (var listBlock in stateInfo.ListBlocks)
                {
                    // Gets one entry per item, each being the running block status after that
                    // item, so its Max is the block's final status.
                    var listBlockStatuses = new HashSet<HostStatus>();
                    var listBlockSensorStatuses = new List<StatusCheckResult>();

                    // Shared by all items of the block and only raised, so it is a running maximum
                    // over the items seen so far.
                    var listBlockStatus = HostStatus.OK;

                    //неверный tray_ref
                    if (host.HostType.Name == "storage" || host.HostType.Name == HostTypeNames.JBOD)
                    {
                        // Same synthetic Critical result as for object blocks; the first invalid
                        // variable is searched across all items.
                        if (listBlock.IsTrayRefValid() == false)
                        {
                            //рукодельный запрос transpose tray_ref
                            var r = listBlock.Items.SelectMany(x => x.Variables).First(x => x.Internal.IsValidTrayRef == false);

                            var sensorStatus = new StatusCheckResult(r.Internal.ParameterId, null, HostStatus.Critical,
                                true, listBlock.Summary.BlockDescription, listBlock.Summary.BlockName, Nature.Unknown,
                                null, null, null, null, null, null, false, null, null)
                            { InvalidTrayRef = true };

                            //запоминаем для минимизации логов
                            newStatus.SensorsStatuses.Add(sensorStatus);
                            listBlockSensorStatuses.Add(sensorStatus);
                            listBlockStatus = HostStatus.Critical;
                        }
                    }

                    foreach (var listBlockItem in listBlock.Items)
                    {
                        // A lazy query; it is enumerated again for the missed-static checks below.
                        var listBlockItemVariables = listBlockItem.Variables.Where(x => x.Internal.IsValidTrayRef != false);

                        // Parameter ids already checked as static in this item, so the
                        // missed-static pass does not check them twice.
                        var checkedStaticParameterIds = new HashSet<long>();

                        // The presence condition sees all of the item's variables, including those
                        // excluded for an invalid tray reference.
                        if (listBlock.Summary.Internal.MayBeProcessed && IsPresent(listBlock.Summary.View, listBlockItem.Variables))
                        {
                            var listBlockItemStatuses = new HashSet<HostStatus>();
                            foreach (var variable in listBlockItemVariables)
                            {
                                var variableStatus = HostStatus.OK;

                                if (variable.Internal.Nature == Nature.Dynamic)
                                {
                                    sensorRanges.TryGetValue(variable.Internal.Id.Value, out var sensorRange);

                                    var sensorStatus = GetDynamicParameterStatus(
                                        sensorRange,
                                        variable,
                                        listBlock.Summary.BlockDescription,
                                        listBlock.Summary.BlockName,
                                        listBlockItem.Summary.Index,
                                        listBlockItem.Summary.StringIndex);

                                    newStatus.SensorsStatuses.Add(sensorStatus);
                                    listBlockSensorStatuses.Add(sensorStatus);
                                    if (sensorStatus.Status > variableStatus)
                                    {
                                        variableStatus = sensorStatus.Status;
                                    }

                                    // The item's numeric and string index are passed so that only
                                    // this item's variable is re-collected.
                                    CheckEitherVariableHasToBeReCollected(host, sensorStatus, statusCalculationResult, listBlock.Summary.BlockName, variable, listBlockItem.Summary.Index, listBlockItem.Summary.StringIndex);
                                }

                                if (variable.Internal.Nature == Nature.Static)
                                {
                                    var sensorStatus = GetStaticParameterStatus(
                                        configurationMap,
                                        variable,
                                        listBlock.Summary.BlockDescription,
                                        listBlock.Summary.BlockName,
                                        listBlockItem.Summary.Index,
                                        listBlockItem.Summary.StringIndex,
                                        updateHostConfigurationCurrentValue,
                                        host.TrackReferenceConfig);

                                    configurationChanged = configurationChanged || sensorStatus.ConfigurationChanged;
                    
                                    newStatus.SensorsStatuses.Add(sensorStatus);
                                    // Feeds the missed-static pass below; only static checks are
                                    // recorded here.
                                    checkedStaticParameterIds.Add(variable.Internal.ParameterId.Value);
                                    listBlockSensorStatuses.Add(sensorStatus);
                                    if (sensorStatus.Status > variableStatus)
                                    {
                                        variableStatus = sensorStatus.Status;
                                    }

                                    CheckEitherVariableHasToBeReCollected(host, sensorStatus, statusCalculationResult, listBlock.Summary.BlockName, variable, listBlockItem.Summary.Index, listBlockItem.Summary.StringIndex);
                                }

                                if (variableStatus > listBlockStatus)
                                {
                                    listBlockStatus = variableStatus;
                                }

                                variable.Status = variableStatus;

                                listBlockItemStatuses.Add(variableStatus);
                            }

                            // With no checked variables, the item falls back to the running block
                            // status, which already includes earlier items: after an item with a
                            // Critical variable, a later item with nothing to check is also
                            // summarised as Critical.
                            listBlockItem.Summary.Status = listBlockItemStatuses.Any() ? listBlockItemStatuses.Max() : listBlockStatus;
                        }
                        else
                        {
                            // An unprocessed item keeps its stored summary, which can still raise
                            // the block status.
                            if (listBlockItem.Summary.Status > listBlockStatus)
                            {
                                listBlockStatus = listBlockItem.Summary.Status;
                            }
                        }

                        var blockParameterIds = listBlockItemVariables.Select(x => x.Internal.ParameterId.Value).ToList();
                        // Configured parameters of this item that were not checked, for example
                        // because the presence condition skipped the item, and whose reference
                        // value is neither the string "null" nor "0". They are still compared with
                        // the reference value.
                        var missedStatics = configurationMap.Where(x => x.Value.ReferenceValue != "null" && x.Value.ReferenceValue != "0" && !checkedStaticParameterIds.Contains(x.Key) && blockParameterIds.Contains(x.Key)).ToList();
                        foreach (var missed in missedStatics)
                        {
                            var variable = listBlockItemVariables.FirstOrDefault(x => x.Internal.ParameterId.Value == missed.Key);

                            if (variable != null)
                            {
                                var sensorStatus = GetStaticParameterStatus(
                                        configurationMap,
                                        variable,
                                        listBlock.Summary.BlockDescription,
                                        listBlock.Summary.BlockName,
                                        listBlockItem.Summary.Index,
                                        listBlockItem.Summary.StringIndex,
                                        updateHostConfigurationCurrentValue,
                                        host.TrackReferenceConfig);

                                // These results go into the host's sensor set only; they do not
                                // change the item, block or device status, and they are never
                                // flagged for re-collection.
                                configurationChanged = configurationChanged || sensorStatus.ConfigurationChanged;

                                newStatus.SensorsStatuses.Add(sensorStatus);
                            }
                        }

                        listBlockStatuses.Add(listBlockStatus);
                        // The device status is raised after each item, using the running block
                        // status.
                        if (listBlockStatus > objectBlockStatus) objectBlockStatus = listBlockStatus;
                    }

                    // A block with no items is left without a recomputed summary, and its results
                    // keep BlockStatus "OK".
                    if (listBlockStatuses.Any())
                    {
                        var listBlockCalculatedStatus = listBlockStatuses.Max();
                        listBlock.Summary.Status = listBlockCalculatedStatus;
                        foreach (var queryParameter in listBlockSensorStatuses)
                        {
                            queryParameter.BlockStatus = listBlockCalculatedStatus.ToString("G");
                        }
                    }
                }

                //проверка для jbod
                if (stateInfo.Jbods.Count > 0)
                {
                    // The worst JBOD device status is merged into the device status by comparing
                    // the underlying integers.
                    var jbodStatus = stateInfo.Jbods.Select(x => x.Monitoring.DeviceStatus).Max();
                    objectBlockStatus = (HostStatus) Math.Max((int) jbodStatus, (int) objectBlockStatus);
                }

                var softwareStatuses = stateInfo.SoftwareList
                    .Select(x => x.Monitoring.DeviceStatus).ToList();
                // Software children can only raise the status further; see
                // AdjustDeviceStatusUsingChildStatuses.
                objectBlockStatus = AdjustDeviceStatusUsingChildStatuses(softwareStatuses, objectBlockStatus);
            }


            stateInfo.Monitoring.DeviceStatus = objectBlockStatus;
            statusCalculationResult.UpdateHostConfigurationCurrentValues.Add(updateHostConfigurationCurrentValue);
            // The lambda captures this attempt's configurationChanged, so each attempt carries its
            // own notification; ProcessHostStatus runs only the first one.
            statusCalculationResult.NotifyHostConfigurationChanged.Add(() =>
            {
                if (configurationChanged)
                {
                    _cacheInvalidator.NotifyHostConfigurationChanged();
                }
            });
            statusCalculationResult.StateInfos.Add(stateInfo);
            statusCalculationResult.Statuses.Add(objectBlockStatus);
            statusCalculationResult.SensorsStatusesList.Add(newStatus.SensorsStatuses);
            // Incremented per attempt, which is what makes IsReady stop the retry loop after the
            // third attempt.
            statusCalculationResult.RetryCount++;
            // A fresh set, so the set just stored for this attempt is not modified by the next
            // attempt.
            newStatus.SensorsStatuses = new HashSet<StatusCheckResult>();
        }

        /// <summary>
        /// Flags a variable for re-collection only on the first attempt, only when
        /// DynamicCompensation asks for it given the result status, the attempt count and the
        /// host's ErrorCompensation setting, and only when the previous poll had no result with the
        /// same ParameterCode or had it OK. A parameter that was already bad in the previous poll
        /// is therefore reported without a retry.
        /// </summary>
        private void CheckEitherVariableHasToBeReCollected(HostEntity host, StatusCheckResult checkResult, StatusCalculationResult result, string blockName, VariableStateInfo variable, int? index = null, string stringIndex = null)
        {
            if (DynamicCompensation.ShouldDataBeReCollected(checkResult.Status.ToString("G"), result.RetryCount, host.ErrorCompensation, true))
            {
                if (result.RetryCount == 0)
                {
                    //Проверяем предыдущий статус, и если предыдущих статус был ОК возможно просто глюк контроллера, запускаем перезапрос.
                    //Находим в предыдущем статусе соответвующий параметр и если он ОК то запускаем перезапрос.
                    StatusCheckResult oldCheckResult = null;
                    if (_oldStatuses.TryGetValue(host.Id, out var oldSet))
                    {
                        // Matching is by ParameterCode, which is built from block, name and
                        // numeric index.
                        oldCheckResult = oldSet.SensorsStatuses.FirstOrDefault(x => x.ParameterCode == checkResult.ParameterCode);
                    }
                    if (oldCheckResult == null || oldCheckResult.Status == HostStatus.OK)
                    {
                        // Variables are grouped by block name; the index pair identifies the list
                        // item, and both indexes are null for object blocks.
                        var var = new VarToBeReCollected(variable.Name, variable.Internal.Scope, index, stringIndex);
                        if (result.BlocksWithVarsToBeReCollected.ContainsKey(blockName))
                        {
                            result.BlocksWithVarsToBeReCollected[blockName].Add(var);
                        }
                        else
                        {
                            result.BlocksWithVarsToBeReCollected.Add(blockName, new HashSet<VarToBeReCollected> { var });
                        }

                        // Marks this result so
                        // ActualizeStatusesAndReferenceValuesTakingIntoAccountDynamicCompensation
                        // later chooses among the attempts for it.
                        checkResult.ReCollect = true;
                    }
                }
            }
        }

        /// <summary>
        /// Status of a Normal chassis. When the model's Slots JSON has blockStatus set to
        /// "calculated", its module statuses raise the incoming status; otherwise OK is returned
        /// whatever status came in. A null Slots is parsed as an empty object.
        /// </summary>
        private static HostStatus GetChassisStatus(HostEntity host, StateInfo stateInfo, HostStatus deviceStatus)
        {
            var slots = Newtonsoft.Json.Linq.JObject.Parse(host.Model.Slots ?? "{}");
            if (slots["blockStatus"] != null && slots["blockStatus"].Value<string>() == "calculated")
            {
                var childStatuses = stateInfo.Modules.Select(x => x.Monitoring.DeviceStatus).ToList();
                deviceStatus = AdjustDeviceStatusUsingChildStatuses(childStatuses, deviceStatus);
            }
            else
            {
                deviceStatus = HostStatus.OK;
            }
            return deviceStatus;
        }

        /// <summary>
        /// Raises the device status by its children, and only when there is at least one child and
        /// the device status is ranked at or above OK. NoData, Unreachable, OK and PowerOff
        /// children are ignored; CollectorFail, NotAuthorized and NotConnected count as
        /// NonCritical. Example: children PowerOff and NotConnected give NonCritical, which
        /// replaces the device status only if it ranks higher.
        /// </summary>
        private static HostStatus AdjustDeviceStatusUsingChildStatuses(List<HostStatus> childStatuses, HostStatus deviceStatus)
        {
            if (childStatuses.Any() && deviceStatus >= HostStatus.OK)
            {
                var maxChildStatus = HostStatus.OK;
                foreach (var childStatus in childStatuses.Where(x => x != HostStatus.NoData && x != HostStatus.Unreachable && x != HostStatus.OK && x != HostStatus.PowerOff))
                {
                    var childStatusAdj = childStatus;
                    if (childStatus == HostStatus.CollectorFail || childStatus == HostStatus.NotAuthorized || childStatus == HostStatus.NotConnected)
                    {
                        childStatusAdj = HostStatus.NonCritical;
                    }
                    if (childStatusAdj > maxChildStatus)
                    {
                        maxChildStatus = childStatusAdj;
                    }
                }
                if (maxChildStatus > deviceStatus)
                {
                    deviceStatus = maxChildStatus;
                }
            }
            return deviceStatus;
        }
        
        /// <summary>
        /// A host with no stored status always counts as changed.
        /// </summary>
        private bool OldAndNewStatusesAreDifferent(HostEntity host, AggregatedStatus newStatus)
        {
            //быстрая проверка статуса из объекта
            if (!_oldStatuses.TryGetValue(host.Id, out var oldSet))
            {
                return true;
            }
            if (newStatus.HostStatus == HostStatus.Collected || newStatus.HostStatus == HostStatus.Critical || newStatus.HostStatus == HostStatus.OK || newStatus.HostStatus == HostStatus.NonCritical)
            {
                // если статус по датчикам отличается, то возвращаем TRUE
                return !oldSet.SensorsStatuses.SetEquals(newStatus.SensorsStatuses)
                       || oldSet.HostStatus != newStatus.HostStatus;
            }
            else
            {
                // For statuses without sensor results only the host status is compared, since the
                // stored sensor set is kept from an earlier poll.
                return oldSet.HostStatus != newStatus.HostStatus;
            }
        }

        /// <summary>
        /// Checks one dynamic variable. In order: a null value, a NONE rule, or a missing range or
        /// missing manual limits keep the variable's own status; ALWAYS_OK forces OK; otherwise
        /// INTEGER and DOUBLE values are compared with the manual limits, critical before warning.
        /// STRING values and values inside the limits give OK. A failed cast is logged and
        /// rethrown.
        /// </summary>
        private StatusCheckResult GetDynamicParameterStatus(
            SensorRangeEntity sensorRange, VariableStateInfo variable, string blockDescription, string blockName, int? index, string stringIndex)
        {
            try
            {
                if (variable.Value == null)
                {// вообще странная ситуация, ошибка чтения с устройства, но по настройкам опроса статус калькулируется дальше
                 // пытаемся исправить её здесь, в правильном месте возвращаем непроверенный статус и null, как будто мы не знаем, какие значения в диапазоне крит/ворн
                    return new StatusCheckResult(variable.Internal.ParameterId, variable.Name, variable.Status, false,
                        blockDescription, blockName, variable.Internal.Nature, null, null, index, stringIndex, null, null, false, variable.Value, variable.Units);
                }
                else if(sensorRange != null && sensorRange.GetRule() == MonitoringRule.NONE)
                {
                    // обрабатываем правило для датчика
                    return new StatusCheckResult(variable.Internal.ParameterId, variable.Name, variable.Status, false,
                        blockDescription, blockName, variable.Internal.Nature, variable.GetStringValue(), null, index, stringIndex, null, null, false, variable.Value, variable.Units);
                }
                else if(sensorRange != null && sensorRange.GetRule() == MonitoringRule.ALWAYS_OK)
                {
                    // обрабатываем правило для датчика
                    return new StatusCheckResult(variable.Internal.ParameterId, variable.Name, HostStatus.OK, false,
                        blockDescription, blockName, variable.Internal.Nature, variable.GetStringValue(), null, index, stringIndex, null, null, false, variable.Value, variable.Units);
                } else if (sensorRange == null || (sensorRange.CriticalMinManual == null && sensorRange.CriticalMaxManual == null &&
                          sensorRange.WarningMinManual == null && sensorRange.WarningMaxManual == null)) // Для случая когда в старых данных есть только авто. 
                                                                                                         // затрагивается ограничение UI - принудительно вводить все 4 поля.
                {// для переменных нет настроек критического и ворнингового значений.
                    // Only the manual limits are used; the automatic ones refreshed by
                    // UpdateSensorRanges are not consulted.
                    return new StatusCheckResult(variable.Internal.ParameterId, variable.Name, variable.Status, false,
                        blockDescription, blockName, variable.Internal.Nature, variable.GetStringValue(), null, index, stringIndex, null, null, false, variable.Value, variable.Units);
                }

                switch (variable.Type)
                {
                    case ValueType.INTEGER:
                        // Unboxing requires the stored object to be exactly a long, otherwise it
                        // throws InvalidCastException, which is caught below.
                        var varValueInt = (long) variable.Value;

                        //критическое значение выше:
                        if(varValueInt < sensorRange.CriticalMinManual || varValueInt > sensorRange.CriticalMaxManual)
                        {
                            // A comparison against a null limit is false in C#, so a missing bound
                            // never triggers. Example: value 95 with a CriticalMaxManual of 90
                            // gives Critical, with range strings taken from the manual critical
                            // limits.
                            variable.Status = HostStatus.Critical;

                            return new StatusCheckResult(variable.Internal.ParameterId, variable.Name,
                                HostStatus.Critical, true, blockDescription, blockName, variable.Internal.Nature,
                                variable.GetStringValue(), null, index, stringIndex, sensorRange.CriticalMinManual.ToString(), sensorRange.CriticalMaxManual.ToString(), false, variable.Value, variable.Units);
                        }
                        // выход за ворнинг: можно присвоить статус ошибка, того, что причина в диапазонах не понятна
                        if(varValueInt < sensorRange.WarningMinManual || varValueInt > sensorRange.WarningMaxManual)
                        {
                            // Warning raises the variable's own status to at least NonCritical but
                            // never lowers it. Example: value 85, critical max 90, warning max 80
                            // gives NonCritical with RangeMax "80".
                            variable.Status = variable.Status < HostStatus.NonCritical ?  HostStatus.NonCritical : variable.Status;
                            return new StatusCheckResult(variable.Internal.ParameterId, variable.Name,
                                HostStatus.NonCritical, true, blockDescription, blockName, variable.Internal.Nature,
                                variable.GetStringValue(), null, index, stringIndex, sensorRange.WarningMinManual.ToString(), sensorRange.WarningMaxManual.ToString(), false, variable.Value, variable.Units);
                        }

                        break;
                    case ValueType.STRING:
                        return new StatusCheckResult(variable.Internal.ParameterId, variable.Name, HostStatus.OK, false,
                            blockDescription, blockName, variable.Internal.Nature, variable.GetStringValue(), null, index, stringIndex, null, null, false, variable.Value, variable.Units);
                    case ValueType.DOUBLE:
                        // Same rules as INTEGER; the stored object must be exactly a double for
                        // the unboxing to succeed.
                        var varValueDouble = (double) variable.Value;

                        //критическое значение выше:
                        if (varValueDouble < sensorRange.CriticalMinManual || varValueDouble > sensorRange.CriticalMaxManual)
                        {
                            variable.Status = HostStatus.Critical;
                            return new StatusCheckResult(variable.Internal.ParameterId, variable.Name,
                                HostStatus.Critical, true, blockDescription, blockName, variable.Internal.Nature,
                                variable.GetStringValue(), null, index, stringIndex, sensorRange.CriticalMinManual.ToString(), sensorRange.CriticalMaxManual.ToString(), false, variable.Value, variable.Units);
                        }

                        // выход за ворнинг: можно присвоить статус ошибка, того, что причина в диапазонах не понятна
                        if(varValueDouble < sensorRange.WarningMinManual || varValueDouble > sensorRange.WarningMaxManual)
                        {
                            variable.Status = variable.Status < HostStatus.NonCritical ?  HostStatus.NonCritical : variable.Status;
                            return new StatusCheckResult(variable.Internal.ParameterId, variable.Name,
                                HostStatus.NonCritical, true, blockDescription, blockName, variable.Internal.Nature,
                                variable.GetStringValue(), null, index, stringIndex, sensorRange.WarningMinManual.ToString(), sensorRange.WarningMaxManual.ToString(), false, variable.Value, variable.Units);
                        }

                        break;
                }
            }
            catch (InvalidCastException)
            {
                _log.Error($"getDynamicParameterStatus: Ошибка приведения типов для параметра {variable.Internal.Id}");
                // Rethrown after logging, so a type mismatch aborts the whole status calculation
                // for the host.
                throw;
            }

            // Reached when INTEGER or DOUBLE values are within every limit, or when the type is
            // not one of the three handled.
            return new StatusCheckResult(variable.Internal.ParameterId, variable.Name, HostStatus.OK, false,
                blockDescription, blockName, variable.Internal.Nature, variable.GetStringValue(), null, index, stringIndex, null, null, false, variable.Value, variable.Units);
        }

        /// <summary>
        /// Checks one static variable against the saved configuration. Without a parameter id or a
        /// saved row the result is OK and carries no values. Otherwise the reference value is
        /// compared case-insensitively with the collected string. With tracking on, a mismatch
        /// gives NonCritical; with tracking off, the saved row's status is reused, keeping only
        /// NonCritical and mapping everything else to OK. A new current value is not written here
        /// but queued.
        /// </summary>
        private StatusCheckResult GetStaticParameterStatus(
            Dictionary<long, HostConfigurationEntity> configurationDataMap,  VariableStateInfo variable,
            string blockDescription, string blockName, int? index, string stringIndex,
            List<Func<Task>> updateHostConfigurationCurrentValue, bool trackReferenceConfig)
        {
            // сначала проверяем, есть ли параметры блока в сохранённой конфигурации
            var configurationChanged = false;
            if (variable.Internal.ParameterId != null && configurationDataMap.TryGetValue(variable.Internal.ParameterId.Value, out var savedConf))
            {
                //есть сохранённое значение, проверяем соответствие требованиям
                var varValue = variable.GetStringValue();

                // сравниваем находящийся в конфигурации Reference Value и получаемый из API
                var hostStatus = string.Equals(savedConf.ReferenceValue, varValue, StringComparison.InvariantCultureIgnoreCase)
                    ? HostStatus.OK
                    : HostStatus.NonCritical;

                //если отслеживается конфигурация, то и состояние так же
                HostStatus newStatus;
                if (trackReferenceConfig)
                {
                    newStatus = hostStatus;
                }
                else
                {
                    //если не отслеживается конфигурация - просто тащим состояние из конфигурации, 
                    // за исключением ошибки

                    newStatus = savedConf.GetStatus() == HostStatus.NonCritical
                        ? HostStatus.NonCritical
                        : HostStatus.OK;
                }

                //сдвигаем текущее значение на крайнее для истории перехода Reference Value
                if (string.Equals(savedConf.CurrentValue, varValue, StringComparison.InvariantCultureIgnoreCase) == false)
                {
                    // Example: saved current "2.0", collected "2.1", reference "2.1" with tracking
                    // on gives OK and a queued write setting CurrentValue "2.1" and Status "OK".
                    configurationChanged = true;
                    // Queued rather than executed; ProcessHostStatus runs only the first attempt's
                    // queue, so values seen in later attempts are not written through this path.
                    updateHostConfigurationCurrentValue.Add(() =>
                    {
                        savedConf.CurrentValue = varValue;
                        savedConf.Status = newStatus.ToString("G");
                        return _hostConfigurationRepository.Save(savedConf);
                    });
                }

                return new StatusCheckResult(variable.Internal.ParameterId, variable.Name, newStatus, false,
                    blockDescription, blockName, variable.Internal.Nature, varValue, savedConf.ReferenceValue, index, stringIndex, null, null, configurationChanged, variable.Value, variable.Units);
            }
            
            // No saved configuration, so the parameter cannot deviate from a reference and is
            // reported OK.
            return new StatusCheckResult(variable.Internal.ParameterId, variable.Name, HostStatus.OK, false,
                blockDescription, blockName, variable.Internal.Nature, null, null, index, stringIndex, null, null, configurationChanged, variable.Value, variable.Units);
        }

        /// <summary>
        /// For each result of the first attempt flagged ReCollect, collects the same parameter's
        /// results from the later attempts and lets DynamicCompensation choose one. A non-zero
        /// choice overwrites the first attempt's result, variable value, status and block
        /// summaries, and queues a configuration current-value update. If any variable status
        /// changed, the device status is recomputed.
        /// </summary>
        private Task ActualizeStatusesAndReferenceValuesTakingIntoAccountDynamicCompensation(StatusCalculationResult statusCalculationResult, Dictionary<long, HostConfigurationEntity> configurationMap)
        {
            var stateInfoHasBeenUpdated = false;
            var configurationToSave = new List<HostConfigurationEntity>();
            var stateInfo = statusCalculationResult.StateInfos[0];

            var chosenRetryIndex = 0;
            VariableStateInfo parameter = null;
            ObjectBlockStateInfo objectBlock = null;
            ListBlockStateInfo listBlock = null;
            ListBlockItem listBlockItem = null;

            // Only attempt 0 has flagged results, because CheckEitherVariableHasToBeReCollected
            // flags only on the first attempt.
            foreach (var statusCheckResult in statusCalculationResult.SensorsStatusesList[0].Where(x => x.ReCollect))
            {
                var sensorStatuses = new List<StatusCheckResult> { statusCheckResult };
                foreach (var sensorStatus in statusCalculationResult.SensorsStatusesList.Skip(1))
                {
                    // Single requires every later attempt to hold exactly one result with this
                    // ParameterCode; none or several make it throw.
                    var copyCheckResult = sensorStatus.Single(x => x.ParameterCode == statusCheckResult.ParameterCode);
                    sensorStatuses.Add(copyCheckResult);
                }

                // Index 0 means the first attempt is kept as it is, and nothing further is changed
                // for this parameter.
                var calculatedStatus = DynamicCompensation.CalculateStatus(sensorStatuses.Select(x => x.Status.ToString("G")).ToList(), out chosenRetryIndex);
                if (chosenRetryIndex != 0)
                {// значит вычисленный статус лучше последнего, чем ретрай, меняем StateInfo
                    var correctCheckResult = sensorStatuses[chosenRetryIndex];
                    // Only the outcome fields are copied, so the result keeps its identity and its
                    // place in the first attempt's set.
                    statusCheckResult.CopyFrom(correctCheckResult);

                    //ищем блок и параметр
                    stateInfo.GetVariableAndRelatedBlockByParameterId(correctCheckResult.ParameterDbId, correctCheckResult.Index, correctCheckResult.StringIndex,
                        out parameter, out objectBlock, out listBlock, out listBlockItem);

                    // The variable is looked up by parameter id and item index in the first
                    // attempt's state, which is the state saved and returned.
                    if (parameter != null)
                    {
                        parameter.Value = correctCheckResult.Value;
                        var variableStatusHasBeenUpdated = correctCheckResult.Status != parameter.Status;
                        stateInfoHasBeenUpdated |= variableStatusHasBeenUpdated;
                        parameter.Status = correctCheckResult.Status;
                        parameter.Internal.IsValidTrayRef = correctCheckResult.InvalidTrayRef;

                        // Block summaries are rebuilt from the variable maxima, so a synthetic
                        // tray-reference Critical no longer counts in that summary.
                        if (variableStatusHasBeenUpdated)
                        {
                            if (objectBlock != null)
                            {
                                //корректируем статус блока
                                objectBlock.Summary.Status = objectBlock.Variables.Max(x => x.Status);
                            }
                            else if (listBlock != null)
                            {
                                //корректируем статус блока
                                listBlockItem.Summary.Status = listBlockItem.Variables.Max(x => x.Status);
                                listBlock.Summary.Status = listBlock.Items.Max(x => x.Summary.Status);
                            }
                        }

                        // Only parameters with a configuration row queue a current-value save.
                        if (configurationMap.TryGetValue(correctCheckResult.ParameterDbId.Value, out var hostConfiguration))
                        {
                            if (string.Equals(hostConfiguration.CurrentValue, correctCheckResult.CurrentValue, StringComparison.InvariantCultureIgnoreCase) == false)
                            {
                                hostConfiguration.CurrentValue = correctCheckResult.CurrentValue;
                                configurationToSave.Add(hostConfiguration);
                            }
                        }
                    }
                }
            }

            // Recomputed only from block summaries, JBODs and software children. This mirrors the
            // non-chassis branch of CalculateStatusImpl, and Normal chassis never reach here
            // because they produce no flagged results.
            if (stateInfoHasBeenUpdated)
            {
                //корректируем статус
                var newHostDeviceStatus = HostStatus.OK;

                foreach (var objectBlockInfo in stateInfo.ObjectBlocks)
                {
                    newHostDeviceStatus = (HostStatus) Math.Max((int)newHostDeviceStatus, (int)objectBlockInfo.Summary.Status);
                }

                foreach (var listBlockInfo in stateInfo.ListBlocks)
                {
                    newHostDeviceStatus = (HostStatus) Math.Max((int)newHostDeviceStatus, (int)listBlockInfo.Summary.Status);
                }

                //проверка для jbod
                if (stateInfo.Jbods.Count > 0)
                {
                    var jbodStatus = stateInfo.Jbods.Select(x => x.Monitoring.DeviceStatus).Max();
                    newHostDeviceStatus = (HostStatus) Math.Max((int) jbodStatus, (int) newHostDeviceStatus);
                }

                var softwareStatuses = stateInfo.SoftwareList
                    .Select(x => x.Monitoring.DeviceStatus).ToList();
                newHostDeviceStatus = AdjustDeviceStatusUsingChildStatuses(softwareStatuses, newHostDeviceStatus);

                stateInfo.Monitoring.DeviceStatus = newHostDeviceStatus;
                // Statuses[0] is what ProcessHostStatus assigns as the host status.
                statusCalculationResult.Statuses[0] = newHostDeviceStatus;
            }

            if (configurationToSave.Any())
            {
                // All corrected rows are saved in one call; with no corrections a completed task
                // is returned.
                return _hostConfigurationRepository.Save(configurationToSave);
            }
            return Task.CompletedTask;
        }

        #endregion

        #region NotifyAboutStatusChanged

        #region Reason of status

        /// <summary>
        /// One entry of a status-change event; ProcessHostStatus turns each one into a
        /// HostStatusChangedEventMessage. SkipHostStatus is only set for the generic and
        /// returned-from-service start-monitoring reasons.
        /// </summary>
        private class StatusReason
        {
            public SubscriptionEvents SubscriptionEvent { get; set; }
            public string ShortDescription { get; set; } = string.Empty;
            public string Description { get; set; } = string.Empty;
            public HostStatus? Status { get; set; }
            public bool SkipHostStatus { get; set; } = false;
            public string ParameterCode { get; set; }
        }

        /// <summary>
        /// Builds the messages for a status change. Passive chassis produce none. Without a stored
        /// previous status it reports a monitoring start plus every non-OK parameter. Otherwise it
        /// adds start reasons when the host comes back, returns a single reason when the host
        /// enters NotConnected, NotAuthorized, PowerOff, NoData, Unknown or a storage-specific
        /// Unreachable, and in all other cases diffs the parameters by status. Hosts fed from an
        /// external source get parameter reasons only.
        /// </summary>
        private async Task<IEnumerable<StatusReason>> GetStatusReasons(HostEntity host, AggregatedStatus newStatus, CollectedHostResult collectedHostResult)
        {
            // Не генерируем события для пассивных шасси
            if (host.Model.GetChassisType() == ChassisType.Normal)
            {
                var profile = await _deviceProfileRepository.FindOne(host.ProfileId).ConfigureAwait(false);
                if (profile.PassiveChassis != null && profile.PassiveChassis.Value == true)
                {
                    // The pending host-added marker is dropped as well, so it cannot surface
                    // later.
                    _addedHosts.TryRemove(host.Id.ToString(), out var removedHostId);
                    return Array.Empty<StatusReason>();
                }
            }

            // Hosts fed from an external source never get host-level reasons, only parameter-level
            // ones.
            var isChild = host.Model.GetDataSource() == DataSource.External;

            _oldStatuses.TryGetValue(host.Id, out AggregatedStatus oldSet);

            var result = new List<StatusReason>();

            var newMap = new Dictionary<long?, StatusCheckResult>();
            foreach(var checkResult in newStatus.SensorsStatuses)
            {
                // Dictionary.Add requires every result in the new set to have a distinct
                // ParameterDbId.
                newMap.Add(checkResult.ParameterDbId, checkResult);
            }
            if (oldSet == null)
            {
                // Reached when this instance has no stored status for the host, either on the
                // host's first poll here or when it was just added.
                StatusReason startMonitoringStatusReason = new StatusReason();
                StatusReason startMonitoringHostStatusReason = null;

                // A host announced on the HostAddedOrUpdated channel gets the host-added wording,
                // and its marker is consumed here.
                if (_addedHosts.ContainsKey(host.Id.ToString()))
                {
                    startMonitoringStatusReason.ShortDescription = _hostEventMessageBuilder.BuildStartMonitoringHostAddedShortMessage();
                    startMonitoringStatusReason.Description = _hostEventMessageBuilder.BuildStartMonitoringHostAddedFullMessage();
                    startMonitoringStatusReason.SubscriptionEvent = SubscriptionEvents.START_MONITORING;
                    _addedHosts.TryRemove(host.Id.ToString(), out var removedHostId);
                    if (host.HostType.Name == HostTypeNames.Software)
                    {
                        // Software hosts get no host-added start reason, although their non-OK
                        // parameters are still reported below.
                        startMonitoringStatusReason = null;
                    }
                }
                else
                {
                    startMonitoringStatusReason.ShortDescription = _hostEventMessageBuilder.BuildStartMonitoringShortMessage();
                    startMonitoringStatusReason.SkipHostStatus = true;
                    startMonitoringStatusReason.Description = _hostEventMessageBuilder.BuildStartMonitoringFullMessage();
                    startMonitoringStatusReason.SubscriptionEvent = SubscriptionEvents.START_MONITORING;
                    // The generic start gets a second reason describing the current host status,
                    // worded according to GetHostStatusDescription.
                    startMonitoringHostStatusReason = new StatusReason();
                    startMonitoringHostStatusReason.ShortDescription = _hostEventMessageBuilder.BuildHostStatusShortMessage();
                    var description = GetHostStatusDescription(newStatus.HostStatus);
                    startMonitoringHostStatusReason.Description = _hostEventMessageBuilder.BuildHostStatusFullMessage(newStatus.HostStatus.ToString("G"), description);
                    startMonitoringHostStatusReason.SubscriptionEvent = SubscriptionEvents.START_MONITORING;
                }


                // Neither start reason is emitted for NoData, so a host that starts in service
                // mode reports only its non-OK parameters.
                if (!isChild && startMonitoringStatusReason != null)
                {
                    if (newStatus.HostStatus != HostStatus.NoData)
                    {
                        result.Add(startMonitoringStatusReason);
                    }

                    if (startMonitoringHostStatusReason != null &&
                        newStatus.HostStatus != HostStatus.NoData)
                    {
                        result.Add(startMonitoringHostStatusReason);
                    }
                }

                foreach (var key in newMap.Keys)
                {
                    // On the first poll every non-OK parameter is reported as if newly seen.
                    if (newMap[key].Status != HostStatus.OK)
                    {
                        StatusReason statusReason = GetNotOkStatusReasonFirstTime(newMap[key], host);
                        result.Add(statusReason);
                    }
                }

                return result;
            }


            // Leaving NoData, which is the status this code sets for service mode, adds a
            // returned-from-service-mode start reason before any other reason.
            if (oldSet.HostStatus == HostStatus.NoData &&
                newStatus.HostStatus != HostStatus.NoData &&
                !isChild)
            {
                var startMonitoringStatusReason = new StatusReason();
                startMonitoringStatusReason.ShortDescription = _hostEventMessageBuilder.BuildStartMonitoringHostReturnedFromServiceModeShortMessage();
                startMonitoringStatusReason.Description = _hostEventMessageBuilder.BuildStartMonitoringHostReturnedFromServiceModeFullMessage();
                startMonitoringStatusReason.SubscriptionEvent = SubscriptionEvents.START_MONITORING;
                startMonitoringStatusReason.SkipHostStatus = true;
                result.Add(startMonitoringStatusReason);
            }

            // Coming back from PowerOff, NotConnected, NotAuthorized, CollectorFail, Unknown, or a
            // storage host's Unreachable with an exception, into OK, NonCritical or Critical, adds
            // a became-available start reason; the parameter diff below still runs.
            if ((oldSet.HostStatus == HostStatus.PowerOff
                || oldSet.HostStatus == HostStatus.NotConnected
                || oldSet.HostStatus == HostStatus.NotAuthorized
                || oldSet.HostStatus == HostStatus.CollectorFail
                || oldSet.HostStatus == HostStatus.Unknown
                || oldSet.HostStatus == HostStatus.Unreachable &&
                host.HostType.Name == "storage" && oldSet.Exception
                ) &&
                (newStatus.HostStatus == HostStatus.OK
                || newStatus.HostStatus == HostStatus.NonCritical
                || newStatus.HostStatus == HostStatus.Critical) &&
                !isChild)
            {
                var startMonitoringStatusReason = new StatusReason();
                startMonitoringStatusReason.ShortDescription = _hostEventMessageBuilder.BuildStartMonitoringHostBecomeAvailableShortMessage();
                startMonitoringStatusReason.Description = _hostEventMessageBuilder.BuildStartMonitoringHostBecomeAvailableFullMessage();
                startMonitoringStatusReason.SubscriptionEvent = SubscriptionEvents.START_MONITORING;
                result.Add(startMonitoringStatusReason);
            }

            // The host-level cases below each add a single reason and return, so parameter changes
            // in the same poll are not reported.
            if (!isChild && newStatus.HostStatus == HostStatus.NotConnected )
            {
                result.Add(new StatusReason() { ShortDescription = _hostEventMessageBuilder.BuildHostStatusIsChangedShortMessage(),
                    Description = _hostEventMessageBuilder.BuildHostStatusIsChangedFullMessage(newStatus.HostStatus.ToString("G"), _hostEventMessageBuilder.BuildHostNotConnectedDescription()),
                    SubscriptionEvent = SubscriptionEvents.CHANGED_TO_NOT_CONNECTED });
                return result;
            }

            if (!isChild && newStatus.HostStatus == HostStatus.NotAuthorized)
            {
                result.Add(new StatusReason() { ShortDescription = _hostEventMessageBuilder.BuildHostStatusIsChangedShortMessage(), 
                    Description = _hostEventMessageBuilder.BuildHostStatusIsChangedFullMessage(newStatus.HostStatus.ToString("G"), _hostEventMessageBuilder.BuildHostNotAuthorizedDescription()), 
                    SubscriptionEvent = SubscriptionEvents.CHANGED_TO_NOT_AUTHORIZED });
                return result;
            }

            if (!isChild && newStatus.HostStatus == HostStatus.PowerOff)
            {
                result.Add(new StatusReason() { ShortDescription = _hostEventMessageBuilder.BuildHostStatusIsChangedShortMessage(),
                    Description = _hostEventMessageBuilder.BuildHostStatusIsChangedFullMessage(newStatus.HostStatus.ToString("G"), _hostEventMessageBuilder.BuildHostPowerOffDescription()), 
                    SubscriptionEvent = SubscriptionEvents.CHANGED_TO_POWER_OFF });
                return result;
            }

            if (!isChild && newStatus.HostStatus == HostStatus.NoData)
            {
                // The host's StateDescription wins; otherwise the description depends on whether
                // the collector reported a GUID change.
                var desc = string.IsNullOrEmpty(host.StateDescription) ?  (collectedHostResult.GuidChanged ? _hostEventMessageBuilder.BuildHostServiceModeDueToGuidChangedDescription() : _hostEventMessageBuilder.BuildHostServiceModeDescription()) : host.StateDescription;
                result.Add(new StatusReason() { ShortDescription = _hostEventMessageBuilder.BuildHostStatusIsChangedShortMessage(),
                    Description = _hostEventMessageBuilder.BuildHostStatusIsChangedFullMessage(newStatus.HostStatus.ToString("G"), desc), 
                    SubscriptionEvent = SubscriptionEvents.CHANGED_TO_SERVICE_MODE });
                return result;
            }

            // Matches the storage Unreachable case of the became-available check above, so only
            // Unreachable with a collector exception gets this reason.
            if (!isChild && newStatus.HostStatus == HostStatus.Unreachable && host.Model.HostType.Name == "storage" && collectedHostResult.Exception)
            {
                result.Add(new StatusReason() { ShortDescription = _hostEventMessageBuilder.BuildHostStatusIsChangedShortMessage(),
                    Description = _hostEventMessageBuilder.BuildHostStatusIsChangedFullMessage(newStatus.HostStatus.ToString("G"), _hostEventMessageBuilder.BuildHostNoCollectorDataDescription()), 
                    SubscriptionEvent = SubscriptionEvents.HOST_STATUS_CHANGED_TO_NO_COLLECTOR_DATA });
                return result;
            }

            if (!isChild && newStatus.HostStatus == HostStatus.Unknown)
            {
                // SubscriptionEvent is not set here, so it keeps the enum's default value.
                result.Add(new StatusReason() { ShortDescription = _hostEventMessageBuilder.BuildHostStatusIsChangedShortMessage(), Description = host.StateDescription }); 
                return result;
            }

            var oldMap = new Dictionary<long?, StatusCheckResult>();
            foreach (var checkResult in oldSet.SensorsStatuses)
            {
                // The same distinct-ParameterDbId requirement applies to the stored set.
                oldMap.Add(checkResult.ParameterDbId, checkResult);
            }

            var existedKeys = oldMap.Keys.Intersect(newMap.Keys);
            // When the old and new sets share no parameter id, for example after the host's
            // profile changed and its parameters were re-created, matching falls back to
            // ParameterCode.
            var changedProfile = existedKeys.Count() == 0;

            foreach (var key in oldMap.Keys)
            {
                var keyForSearch = key;

                if (changedProfile)
                {
                    var oldParameter = oldMap[key];
                    var newParam = newMap.Where(x => x.Value.ParameterCode.Equals(oldParameter.ParameterCode)).ToList();
                    // An ambiguous code match throws and aborts the whole status processing for
                    // this poll.
                    if (newParam.Count > 1) throw new ApplicationException($"found more than one parameter with same data: {oldParameter.BlockName}.{oldParameter.ParameterName}-{oldParameter.Index}");
                    // With no match the old key is kept; since no ids are shared it is not found
                    // below, and the old parameter is dropped without a reason.
                    if (newParam.Count == 1) keyForSearch = newParam[0].Key;
                }
                
                if (newMap.ContainsKey(keyForSearch))
                {
                    // A reason is produced only when the status changed; value changes with the
                    // same status produce nothing.
                    if (oldMap[key].Status != newMap[keyForSearch].Status)
                    {
                        var statusReason = GetStatusReasonDuringMonitoring(newMap[keyForSearch], oldMap[key], host);
                        result.Add(statusReason);
                    }
                    // Removing matched entries leaves only parameters that are new in this poll
                    // for the loop below.
                    newMap.Remove(keyForSearch);
                }
            }

            // Parameters new in this poll are reported only when not OK; parameters that
            // disappeared produce no reason.
            foreach (var key in newMap.Keys)
            {
                if (newMap[key].Status != HostStatus.OK)
                {
                    StatusReason statusReason = GetNotOkStatusReasonFirstTime(newMap[key], host);
                    result.Add(statusReason);
                }
            }

            return result;
        }

        /// <summary>
        /// Text for the host-status reason of a generic monitoring start. Unreachable shares the
        /// not-connected text, and statuses not listed, such as NoData or Unknown, give an empty
        /// string.
        /// </summary>
        private string GetHostStatusDescription(HostStatus status)
        {
            var description = string.Empty;

            switch (status)
            {
                case HostStatus.NotConnected:
                    description = _hostEventMessageBuilder.BuildHostNotConnectedDescription();
                    break;
                case HostStatus.NotAuthorized:
                    description = _hostEventMessageBuilder.BuildHostNotAuthorizedDescription();
                    break;
                case HostStatus.PowerOff:
                    description = _hostEventMessageBuilder.BuildHostPowerOffDescription();
                    break;
                case HostStatus.Unreachable:
                    description = _hostEventMessageBuilder.BuildHostNotConnectedDescription();
                    break;
                case HostStatus.OK:
                    description = _hostEventMessageBuilder.BuildHostOkDescriptionMessage();
                    break;
                case HostStatus.NonCritical:
                    description = _hostEventMessageBuilder.BuildHostWarningDescriptionMessage();
                    break;
                case HostStatus.Critical:
                    description = _hostEventMessageBuilder.BuildHostCriticalDescriptionMessage();
                    break;
                case HostStatus.CollectorFail:
                    description = _hostEventMessageBuilder.BuildCollectorFailFullMessage();
                    break;
                default:
                    break;
            }

            return description;
        }

        /// <summary>
        /// Reason for a parameter with no previous result to compare against. Synthetic
        /// tray-reference results get the tray wording; dynamic ones include the range text when a
        /// range was violated; static ones show current against reference value. A result of any
        /// other nature gets an empty description but still receives the short text, status, event
        /// and code.
        /// </summary>
        private StatusReason GetNotOkStatusReasonFirstTime(StatusCheckResult checkResult, HostEntity host)
        {
            StatusReason result = new StatusReason();
            if (checkResult.InvalidTrayRef == true)
            {
                FillStatusReasonForInvalifTrayRef(result, checkResult, host);
            }
            else
            {
                if (checkResult.Nature == Nature.Dynamic)
                {
                    //у CRITICAL статуса переменных необходимо добавлять причину стлючения диапазонов(min, max).
                    string rangeViolationStr = null;
                    if (checkResult.RangeViolation)
                    {
                        rangeViolationStr = _hostEventMessageBuilder.BuildReasonOfDynamicParameterWithRangeStatusChangedMessage(
                            checkResult.CurrentValue, checkResult.RangeMin, checkResult.RangeMax);
                    }

                    // StringIndex is preferred over the numeric index when naming the list item.
                    result.Description = _hostEventMessageBuilder.BuildDynamicParameterStatusChangedDuringStartMonitoringFullMessage(
                        checkResult.BlockDescription, checkResult.BlockStatus, checkResult.ParameterName,
                        checkResult.StringIndex ?? checkResult.Index?.ToString(), checkResult.Status.ToString("G"), rangeViolationStr, GetStringValueWithUnit(checkResult));
                }
                else if (checkResult.Nature == Nature.Static)
                {
                    result.Description = _hostEventMessageBuilder.BuildStaticParameterStatusChangedDuringStartMonitoringFullMessage(
                        checkResult.BlockDescription, checkResult.BlockStatus, checkResult.ParameterName,
                        checkResult.StringIndex ?? checkResult.Index?.ToString(), checkResult.Status.ToString("G"),
                        checkResult.CurrentValue, checkResult.ReferenceValue);
                }
                FillMainDataForStatusReason(result, checkResult);
                result.ShortDescription = _hostEventMessageBuilder.BuildBlockDescriptionStatusShortMessage(checkResult.BlockDescription, checkResult.BlockStatus);
            }
            return result;
        }

        /// <summary>
        /// Reason for a parameter whose status differs from the previous poll. The wording for
        /// static parameters depends on whether the new status is OK, that is, whether the
        /// difference from the reference was eliminated; a result of any other nature gets no text
        /// at all apart from the main fields.
        /// </summary>
        private StatusReason GetStatusReasonDuringMonitoring(StatusCheckResult newCheckResult, StatusCheckResult oldCheckResult, HostEntity host)
        {
            StatusReason result = new StatusReason();
            if (newCheckResult.InvalidTrayRef == true)
            {
                FillStatusReasonForInvalifTrayRef(result, newCheckResult, host);
            }
            else
            {
                if (newCheckResult.Nature == Nature.Dynamic)
                {
                    //у CRITICAL статуса переменных необходимо добавлять причину стлючения диапазонов(min, max).
                    string rangeViolationStr = null;
                    // Unlike the first-time variant, the range text is added only when the new
                    // status is not OK, so a return to OK is not described as a violation.
                    if (newCheckResult.Status != HostStatus.OK && newCheckResult.RangeViolation)
                    {
                        rangeViolationStr = _hostEventMessageBuilder.BuildReasonOfDynamicParameterWithRangeStatusChangedMessage(
                            newCheckResult.CurrentValue, newCheckResult.RangeMin, newCheckResult.RangeMax);
                    }

                    result.Description = _hostEventMessageBuilder.BuildDynamicParameterStatusChangedDuringMonitoringFullMessage(
                        newCheckResult.BlockDescription, newCheckResult.BlockStatus, newCheckResult.ParameterName,
                        newCheckResult.StringIndex ?? newCheckResult.Index?.ToString(), oldCheckResult.Status.ToString("G"),
                        newCheckResult.Status.ToString("G"), rangeViolationStr, GetStringValueWithUnit(newCheckResult));
                    result.ShortDescription =  _hostEventMessageBuilder.BuildBlockDescriptionStatusShortMessage(newCheckResult.BlockDescription, newCheckResult.BlockStatus);
                }
                else if (newCheckResult.Nature == Nature.Static)
                {
                    // В случае когда возвращается в норму либо жесткий параметр, увеличивающий статус, либо мягкий параметр.
                    if (newCheckResult.Status == HostStatus.OK)
                    {
                        result.Description = _hostEventMessageBuilder.BuildStaticParameterDifferenceFromReferenceConfigurationEliminatedFullMessage(
                            newCheckResult.BlockDescription, newCheckResult.BlockStatus, newCheckResult.ParameterName,
                            newCheckResult.StringIndex ?? newCheckResult.Index?.ToString(),
                            oldCheckResult.Status.ToString("G"), newCheckResult.Status.ToString("G"),
                            newCheckResult.CurrentValue, newCheckResult.ReferenceValue);
                    }
                    else
                    {
                        result.Description = _hostEventMessageBuilder.BuildStaticParameterStatusChangedDuringMonitoringFullMessage(
                            newCheckResult.BlockDescription, newCheckResult.BlockStatus, newCheckResult.ParameterName,
                            newCheckResult.StringIndex ?? newCheckResult.Index?.ToString(),
                            oldCheckResult.Status.ToString("G"), newCheckResult.Status.ToString("G"),
                            newCheckResult.CurrentValue, newCheckResult.ReferenceValue);
                    }
                    result.ShortDescription = _hostEventMessageBuilder.BuildStaticParameterStatusChangedDuringMonitoringShortMessage(newCheckResult.BlockDescription, newCheckResult.BlockStatus);
                }
                FillMainDataForStatusReason(result, newCheckResult);
            }
            return result;
        }

        /// <summary>
        /// Tray-reference reasons describe the host's configured TrayRef and leave Status and
        /// ParameterCode unset.
        /// </summary>
        private void FillStatusReasonForInvalifTrayRef(StatusReason statusReason, StatusCheckResult checkResult, HostEntity host)
        {
            statusReason.ShortDescription = _hostEventMessageBuilder.BuildBlockDescriptionStatusShortMessage(checkResult.BlockDescription, checkResult.BlockStatus);
            statusReason.Description = _hostEventMessageBuilder.BuildInvalidTrayRefFullMessage(host.TrayRef);
            statusReason.SubscriptionEvent = SubscriptionEvents.INVALID_TRY_REF;
        }

        private void FillMainDataForStatusReason(StatusReason statusReason, StatusCheckResult checkResult)
        {
            // The subscription event is derived from the parameter's status, and the status and
            // code travel with the message.
            statusReason.SubscriptionEvent = checkResult.Status.ToSubscriptionEvents();
            statusReason.Status = checkResult.Status;
            statusReason.ParameterCode = checkResult.ParameterCode;
        }

        private string GetStringValueWithUnit(StatusCheckResult statusCheckResult)
        {
            // Value and unit are joined with no separator: 42 with unit "C" gives "42C"; a null
            // value gives only the unit.
            return $"{statusCheckResult.Value?.ToString()}{(String.IsNullOrEmpty(statusCheckResult.Unit) ? String.Empty : statusCheckResult.Unit)}";
        }
        #endregion

        /// <summary>
        /// Writes collected identity fields and the new status back to the host entity and the
        /// repository. Serial number and MAC are taken from the "serialNumber" and "macAddress"
        /// variables of the "general" object block, but only when the host lacks them. A collected
        /// null is stored as the notApplicableValue text. One repository update is made when
        /// anything changed, followed by a maintenance cache notification; the host-updated
        /// notification follows only a serial number change.
        /// </summary>
        private async Task UpdateHostParameters(HostEntity host, StateInfo stateInfo, HostStatus newStatus)
        {
            var hostParametersUpdateInfo = new HostParametersUpdateInfo();

            var updateHost = false;
            if (string.IsNullOrEmpty(host.SerialNumber))
            {
                // State can be null here, in which case no serial number or MAC is filled.
                var objectBlock = stateInfo?.ObjectBlocks.FirstOrDefault(x => x.Summary.BlockName == "general");
                var variable = objectBlock?.Variables.FirstOrDefault(x => x.Name == "serialNumber");

                if (variable != null)
                {
                    host.SerialNumber = variable.Value == null ? "Нет значения" : variable.Value.ToString();
                    hostParametersUpdateInfo.SerialNumber = host.SerialNumber;
                    hostParametersUpdateInfo.UpdateSerialNumber = true;
                    updateHost = true;
                }
            }
            var notApplicableValue = "Нет значения";
            // A MAC equal to notApplicableValue, compared case-insensitively, counts as missing
            // and is retried on every poll.
            if (string.IsNullOrEmpty(host.Mac) || host.Mac.ToUpper().Equals(notApplicableValue.ToUpper()))
            {
                var objectBlock = stateInfo?.ObjectBlocks.FirstOrDefault(x => x.Summary.BlockName == "general");
                var variable = objectBlock?.Variables.FirstOrDefault(x => x.Name == "macAddress");

                if (variable != null)
                {
                    host.Mac = variable.Value == null ? notApplicableValue : variable.Value.ToString();
                    hostParametersUpdateInfo.Mac = host.Mac;
                    hostParametersUpdateInfo.UpdateMac = true;
                }
            }
            
            // Stored as the enum member name, so a status identical to the host's current State
            // causes no write.
            var newStatusStr = Enum.GetName(typeof(HostStatus), newStatus);
            if (host.State != newStatusStr)
            {
                host.State = newStatusStr;
                hostParametersUpdateInfo.State = host.State;
                hostParametersUpdateInfo.UpdateState = true;
            }

            if (hostParametersUpdateInfo.UpdateSerialNumber || hostParametersUpdateInfo.UpdateMac || hostParametersUpdateInfo.UpdateState)
            {
                await _hostRepository.UpdateHostParametersSafe(host.Id, hostParametersUpdateInfo).ConfigureAwait(false);
                _cacheInvalidator.NotifyHostMaintenance();
                if (updateHost)
                {
                    _hostRedisNotificationService.NotifyHostUpdated(host.Id);
                }
            }
        }

        #endregion

        /// <summary>
        /// Decides whether a block or list item is present. A missing view or missing
        /// presenceConditions means present; otherwise the condition script is evaluated with each
        /// variable's name bound to its value. Dictionary.Add requires the variable names to be
        /// distinct.
        /// </summary>
        private bool IsPresent(Newtonsoft.Json.Linq.JObject view, List<VariableStateInfo> vars)
        {
            if (view == null)
            {
                return true;
            }
            var presenceConditions = view["presenceConditions"]?.Value<string>();
            if (presenceConditions == null)
            {
                return true;
            }

            var script = new Dictionary<string, object>();
            foreach (var variableStateInfo in vars)
            {
                script.Add(variableStateInfo.Name,variableStateInfo.Value);
            }

            var engine = _vallalinScriptEngine();
            var evaluate = engine.Evaluate(presenceConditions, script);

            return evaluate;
        }

        /// <summary>
        /// The first call for a host adds 0 without running the update lambda, so it returns true;
        /// every later call increments the counter and returns true only when the new value is a
        /// multiple of NewDataReadyStep. The counter keeps growing for the life of the instance.
        /// </summary>
        private bool CanNotifyAboutNewDataReady(int hostId)
        {
            var result = true;
            _hostsNewDataReady.AddOrUpdate(hostId, 0, (id, value) =>
            {
                var newValue = value + 1;
                result = newValue % NewDataReadyStep == 0;
                return newValue;
            });
            return result;
        }

        /// <summary>
        /// Runs only for statuses other than CollectorFail, NotAuthorized, NotConnected, PowerOff,
        /// NoData and Unknown. It builds the host's static-parameter configuration from the current
        /// state and saves a full configuration only when the stored row count differs, so changed
        /// values with an unchanged count are left to the queued current-value writes.
        /// </summary>
        private async Task SaveConfigurationIfNeededAndPossible(HostEntity host, CollectedHostResult collectedHostResult, AggregatedStatus newStatus)
        {
            if (newStatus.HostStatus != HostStatus.CollectorFail &&
                newStatus.HostStatus != HostStatus.NotAuthorized &&
                  newStatus.HostStatus != HostStatus.NotConnected &&
                    newStatus.HostStatus != HostStatus.PowerOff &&
                      newStatus.HostStatus != HostStatus.NoData &&
                        newStatus.HostStatus != HostStatus.Unknown)
            {
                var profile = await _deviceProfileRepository.FindOne(host.ProfileId).ConfigureAwait(false);
                var parameters = await _deviceProfileService.GetParametersByHost(profile, host.Id, Nature.Static).ConfigureAwait(false);
                //create configuration with tracking update
                var configuration = await _hostConfigurationService.CreateConfiguration(collectedHostResult.State,host, parameters, DateTime.UtcNow).ConfigureAwait(false);
                var countIsTheSame = await _hostConfigurationRepository.CountIsTheSame(host.Id, configuration.Count).ConfigureAwait(false);
                if (countIsTheSame == false)
                {
                    await _hostConfigurationService.SaveConfigurationForHost(host.Id, collectedHostResult.State).ConfigureAwait(false);
                }
            }
        }

        /// <summary>
        /// Redis callback; repeated announcements for the same id leave a single entry.
        /// </summary>
        private void OnHostAdded(string hostId)
        {
            _addedHosts.AddOrUpdate(hostId, hostId, (k, v) => hostId);
        }

        /// <summary>
        /// One checked parameter for one poll attempt. Instances live in hash sets and are compared
        /// with SetEquals, and equality uses only ParameterCode and Status, so two results for the
        /// same parameter with the same status are equal even when their values differ. BlockStatus
        /// starts as "OK" until the block pass stamps the real block status.
        /// </summary>
        internal class StatusCheckResult
        {
            public StatusCheckResult(long? parameterDbId, string parameterName, HostStatus status, bool rangeViolation, string blockDescription, string blockName,
                Nature nature, string currentValue, string referenceValue, int? index, string stringIndex, string rangeMin, string rangeMax, bool configurationChanged, object value, string unit)
            {
                ParameterDbId = parameterDbId;
                ParameterName = parameterName;
                Status = status;
                RangeViolation = rangeViolation;
                BlockDescription = blockDescription;
                BlockName = blockName;
                BlockStatus = "OK";
                Nature = nature;
                CurrentValue = currentValue;
                ReferenceValue = referenceValue;
                Index = index;
                StringIndex = stringIndex;
                RangeMin = rangeMin;
                RangeMax = rangeMax;
                ConfigurationChanged = configurationChanged;
                Value = value;
                Unit = unit;
            }
            public long? ParameterDbId { get; set; }
            public string ParameterName { get; set; }
            public HostStatus Status { get; set; }
            public bool RangeViolation { get; set; }
            public string BlockStatus { get; set; }
            public string BlockDescription { get; set; }
            public string BlockName { get; set; }
            public Nature Nature { get; }
            public string CurrentValue { get; set; }
            public string ReferenceValue { get; set; }
            public int? Index { get; set; }
            public string StringIndex { get; set; }
            public string RangeMin { get; set; }
            public string RangeMax { get; set; }
            public bool? InvalidTrayRef { get; set; }
            public object Value { get; set; }
            public string Unit { get; }
            public bool ConfigurationChanged { get; set; }
            public bool ReCollect { get; set; } = false;

            public override bool Equals(object obj)
            {
                if (obj is null)
                {
                    return false;
                }

                if (ReferenceEquals(this, obj))
                {
                    return true;
                }

                if (obj.GetType() != GetType())
                {
                    return false;
                }

                return Equals((StatusCheckResult) obj);
            }

            /// <summary>
            /// Built from the same two fields as Equals, so equal results hash alike.
            /// </summary>
            public override int GetHashCode()
            {
                return (ParameterCode.GetHashCode() * 397) ^ (int)Status;
            }

            private bool Equals(StatusCheckResult other)
            {
                return ParameterCode == other.ParameterCode && Status == other.Status;
            }

            /// <summary>
            /// Example: block "fans", parameter "speed", index 2 gives "fans-speed-2", and index
            /// null gives "fans-speed-". StringIndex is not part of the code, so items that differ
            /// only by string index share it.
            /// </summary>
            public string ParameterCode => $"{BlockName}-{ParameterName}-{Index}";

            /// <summary>
            /// Copies the check outcome but not the identity fields, namely id, name, block,
            /// nature, indexes and unit, so ParameterCode stays the same.
            /// </summary>
            public void CopyFrom(StatusCheckResult source)
            {
                Status = source.Status;
                RangeViolation = source.RangeViolation;
                BlockStatus = source.BlockStatus;
                CurrentValue = source.CurrentValue;
                ReferenceValue = source.ReferenceValue;
                RangeMin = source.RangeMin;
                RangeMax = source.RangeMax;
                ConfigurationChanged = source.ConfigurationChanged;
                InvalidTrayRef = source.InvalidTrayRef;
                Value = source.Value;
            }
        }

        /// <summary>
        /// Accumulates one entry per attempt in each list, all indexed by attempt, with index 0
        /// being the first attempt, which ProcessHostStatus finally uses.
        /// </summary>
        private class StatusCalculationResult
        {
            //do not abort status calculation not more than X retries
            public int RetryCount { get; set; } = 0;

            /// <summary>
            /// False until one attempt exists. Example: the first attempt flags a variable,
            /// RetryCount becomes 1 and the result is not ready; after the third attempt RetryCount
            /// is 3 and the result is ready even though the flags remain.
            /// </summary>
            public bool IsReady => Statuses.Any() && (BlocksWithVarsToBeReCollected.Count == 0 || RetryCount > 2);
            public List<HostStatus> Statuses { get; private set; } = new List<HostStatus>();
            public List<HashSet<StatusCheckResult>> SensorsStatusesList { get; private set; } = new List<HashSet<StatusCheckResult>>();
            public List<StateInfo> StateInfos { get; private set; } = new List<StateInfo>();
            public List<List<Func<Task>>> UpdateHostConfigurationCurrentValues { get; private set; } = new List<List<Func<Task>>>();
            public List<Action> NotifyHostConfigurationChanged { get; private set; } = new List<Action>();
            /// <summary>
            /// Filled only during the first attempt and passed unchanged to every re-collection.
            /// </summary>
            public Dictionary<string, HashSet<VarToBeReCollected>> BlocksWithVarsToBeReCollected { get; set; } = new Dictionary<string, HashSet<VarToBeReCollected>>();
        }

        /// <summary>
        /// The host status together with its per-sensor results and the collector's exception flag;
        /// one instance per host is kept in _oldStatuses as the baseline for the next poll.
        /// </summary>
        internal class AggregatedStatus
        {
            public AggregatedStatus(HostStatus hostStatus, bool exception)
            {
                HostStatus = hostStatus;
                Exception = exception;
                SensorsStatuses = new HashSet<StatusCheckResult>();
            }

            public HashSet<StatusCheckResult> SensorsStatuses { get; set; }
            public HostStatus HostStatus { get; set; }
            public bool Exception { get; set; }
        }
    }
}
