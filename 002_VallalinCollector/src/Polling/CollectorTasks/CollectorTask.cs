/*
 * Polls one host per run. It checks whether monitoring is suppressed, then runs under a shared
 * semaphore and a per-host distributed lock. It pings the device and reads power state, GUID,
 * list-block indices, inventory and sensor data in a fixed chain, where each stage runs only while
 * the result has no exception set. The collected data becomes a StateInfo, child tasks are polled
 * and attached to it, a second ping and power check can downgrade the result, and CoreService
 * decides the final host status before notification rules run. Hosts in service or firmware-update
 * mode skip collection but still poll their children and report a fixed status.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using Vallalin.Collector.NotificationRule;
using Vallalin.Collector.Services;
using Vallalin.Common.ApiModels;
using Vallalin.Common.ApiModels.Host;
using Vallalin.Common.Enums;
using Vallalin.Common.Exceptions;
using Vallalin.Common.Extensions;
using Vallalin.Common.Ntp;
using Vallalin.Common.Profile;
using Vallalin.Common.Services.Config;
using Vallalin.Common.Types;
using Vallalin.Dal.Comparers;
using Vallalin.Dal.DB;
using Vallalin.Dal.DB.Entities;
using Vallalin.Dal.Redis.Repositories;
using Vallalin.Dal.Repositories;
using Vallalin.Dal.Repositories.DeviceProfile;
using Vallalin.Dal.Repositories.Host;
using Vallalin.Dal.Repositories.HostAttribute;
using Vallalin.Dal.Synchronization;
using Vallalin.Dal.Synchronization.Host;
using Vallalin.Dal.TextTemplates.HostEvents;
using Vallalin.Inventory.ApiValues;
using Vallalin.Inventory.Data;
using Vallalin.Inventory.Data.State;
using Vallalin.Inventory.DeviceModels;
using Vallalin.Inventory.Validation.VallalinDb;
using Vallalin.Inventory.Validation.VallalinDb.Diff;
using Vallalin.SharedLogic.Events;
using Vallalin.SharedLogic.Events.Redis;
using Vallalin.SharedLogic.Polling;
using Vallalin.SharedLogic.Polling.Power;
using Vallalin.SharedLogic.Polling.Ping;
using Vallalin.SharedLogic.Services;
using log4net;
using Newtonsoft.Json.Linq;
using Vallalin.Common.NetApp;

namespace Vallalin.Collector.Polling.CollectorTasks
{
    /// <summary>
    /// Collector task for one HostEntity. The list-block index cache, and for sources other than
    /// SNMP and G also the well-known variable list and last event id, are not reset when Run
    /// starts, so they carry over if the same instance runs again. The profile and
    /// presence-condition data are replaced on every monitoring poll, and CoreService can call back
    /// into ReCollectData while a poll is in progress.
    /// </summary>
    internal class CollectorTask : ICollectorTask, IDisposable
    {
        /// <summary>
        /// Prefix for the synthetic keys built by GenerateStringIndexValue, which let list-block
        /// slots that have only a numeric index be compared by string like slots that have a real
        /// string index.
        /// </summary>
        private const string GUID_STR = "d6f6c88a-6f8f-4d53-89b0-6a2b0a2c6e4a";

        /// <summary>
        /// Matches a synthetic key at the start of a string: the prefix, an underscore, one or more
        /// digits and a colon. Regex.Replace with this pattern turns a key built from index 5 into
        /// an empty string, which ActualizeListBlocksWithStringIndices then stores as a null string
        /// index.
        /// </summary>
        private const string PATTERN = "^" + GUID_STR + @"_\d+:";

        /// <summary>
        /// Child tasks added through AttachChildren. RunChildren runs them one after another inside
        /// this task's poll, and Cancel passes cancellation on to each of them.
        /// </summary>
        private readonly List<ICollectorTask> _children = new();

        /// <summary>
        /// Cache per list-block name. Each entry is an array of tuples holding the string index,
        /// the numeric index (or null) and a missed flag. It is loaded from the database the first
        /// time a block is seen, rewritten on every successful actualisation, passed to every
        /// CollectHost call, and never cleared here.
        /// </summary>
        private readonly Dictionary<string, Tuple<string, int?, bool>[]> _listBlockNameToStringIndices = new();
        /// <summary>
        /// Well-known variable values read before the main collection, currently the power-status
        /// variable. They are passed to CollectHost as wellKnownVariables and copied into the
        /// collected data. They are cleared after a poll only for SNMP and G data sources.
        /// </summary>
        protected readonly List<VariableData> CollectedVariables = new();

        private readonly HostEntity _host;
        private readonly DeviceModelDataCollector _deviceModelDataCollector;
        private readonly ProfileJsonDatabaseService _profileService;
        private readonly HostService _hostService;
        private readonly HostRepository _hostRepository;
        private readonly CollectorTaskSemaphore _semaphore;
        private readonly HostEventMessageBuilder _hostEventMessageBuilder;
        private readonly IHostDistributedSynchronizer _hostDistributedSynchronizer;
        private readonly DynamicCompensationSettingsService _dynamicCompensationSettingsSettingsService;
        private readonly CacheInvalidationInitiatorService _cacheInvalidator;
        private readonly IHostAttributeRepository _hostAttributeRepository;
        private readonly RedisPubSubRepository _redisPubSubRepository;

        private readonly CoreService _coreService;
        private readonly NotificationRuleManager _notificationRuleManager;
        private readonly PingService _pingService;
        private readonly InventoryService _inventoryService;
        private readonly IDeviceProfileRepository _deviceProfileRepository;
        private readonly ConfigService _configService;

        /// <summary>
        /// Owned by this task and disposed in Dispose. Collectors never receive the token itself,
        /// only lambdas that poll IsCancellationRequested, so cancellation takes effect only where
        /// such a check runs.
        /// </summary>
        private readonly CancellationTokenSource _cancellationTokenSource;

        private readonly ILog _log = LogManager.GetLogger(typeof(CollectorTask));

        /// <summary>
        /// Set at the start of each monitoring poll and null when the model has no profile.
        /// CheckGuid, the actualisation step, the collection methods, ProcessEvents and
        /// ReCollectData all dereference it, so they may only run after RunTaskForMonitoringHost
        /// has found a profile.
        /// </summary>
        private ProfileInfo _profile;
        /// <summary>
        /// Event number loaded in ProcessEvents from the host attribute. CollectAndSaveLoggingData
        /// reuses it later in the same poll, and RunInternal resets it to 0 for SNMP and G sources.
        /// </summary>
        private int _lastEventId;
        /// <summary>
        /// Replaced with an empty dictionary at the start of each monitoring poll. The inventory,
        /// sensor, logging and re-collect passes of that poll all share it.
        /// </summary>
        private Dictionary<string, Dictionary<PresenceConditionVarKey, VariableData>> _presenceConditionsVarData;

        /// <summary>
        /// Only stores its dependencies. It also builds HostInfo once from the host entity and the
        /// configured ipmitool path, and creates the token source that Cancel and Dispose act on.
        /// </summary>
        public CollectorTask(HostEntity host, CoreService coreService,
            NotificationRuleManager notificationRuleManager, PingService pingService, ConfigService configService,
            InventoryService inventoryService, ProfileJsonDatabaseService profileService, HostService hostService,
            HostRepository hostRepository, DeviceModelDataCollector deviceModelDataCollector,
            IDeviceProfileRepository deviceProfileRepository, IHostAttributeRepository hostAttributeRepository,
            RedisPubSubRepository redisPubSubRepository, HostInfoFactory hostInfoFactory,
            CollectorTaskSemaphore semaphore, HostEventMessageBuilder hostEventMessageBuilder,
            IHostDistributedSynchronizer hostDistributedSynchronizer,
            DynamicCompensationSettingsService dynamicCompensationSettingsSettingsService, CacheInvalidationInitiatorService cacheInvalidator)
        {
            _host = host;
            _coreService = coreService;
            _notificationRuleManager = notificationRuleManager;
            _pingService = pingService;
            _inventoryService = inventoryService;
            _profileService = profileService;
            _hostService = hostService;
            _hostRepository = hostRepository;
            _deviceModelDataCollector = deviceModelDataCollector;
            _deviceProfileRepository = deviceProfileRepository;
            _configService = configService;
            _semaphore = semaphore;
            _hostEventMessageBuilder = hostEventMessageBuilder;
            _hostDistributedSynchronizer = hostDistributedSynchronizer;
            _dynamicCompensationSettingsSettingsService = dynamicCompensationSettingsSettingsService;
            _cacheInvalidator = cacheInvalidator;
            _hostAttributeRepository = hostAttributeRepository;
            _redisPubSubRepository = redisPubSubRepository;

            // Built once per task, so later changes to the host entity's connection fields are not
            // seen through HostInfo unless the property is reassigned.
            HostInfo = hostInfoFactory.Create(host, configService.IpmiToolPath, null);

            _cancellationTokenSource = new CancellationTokenSource();
        }

        public int Id => _host.Id;

        public string IpAddress => _host.IpAddress;
        public HostInfo HostInfo { get; set; }

        /// <summary>
        ///     Начать сбор данных
        /// </summary>
        public async Task<CollectedHostResult> Run()
        {
            // A suppressed host returns MISSED without taking the semaphore or the lock. Otherwise
            // RunInternal runs under the distributed synchronizer keyed by host id.
            if (await CanRun().ConfigureAwait(false))
            {
                try
                {
                    _log.Info($"Host with ID={_host.Id} ready to start");
                    // Only top-level hosts take a semaphore slot. Child tasks are started from the
                    // parent's RunChildren while the parent already holds its slot, so they skip
                    // it.
                    if (_host.ParentHostId == null)
                    {
                        await _semaphore.WaitAsync().ConfigureAwait(false);
                    }
                    _log.Info($"Host with ID={_host.Id} is about to start");
                    // The third argument supplies the ERROR result used when the host is locked,
                    // as its message says. Whatever Execute returns, the finally block below still
                    // runs.
                    return await _hostDistributedSynchronizer.Execute(_host.Id.ToString(), RunInternal, () => new CollectedHostResult(_host.Id, _host.HostType.Name,  _host.Model.FormFactor, HostStatus.ERROR, "Can not collect host due to it is locked")).ConfigureAwait(false);
                }
                finally
                {
                    _log.Info($"Host with ID={_host.Id} poll finished");
                    // Must test the same condition as the WaitAsync above, so that each top-level
                    // run releases exactly the slot it took.
                    if (_host.ParentHostId == null)
                    {
                        _semaphore.Release();
                    }
                }
            }
            else
            {
                // The message refers to DoNotMonitorDurationMins because CanRun returns false only
                // while that suppression window is still open.
                return new CollectedHostResult(_host.Id, _host.HostType.Name,  _host.Model.FormFactor, HostStatus.MISSED, "can not collect host due to DoNotMonitorDurationMins");
            }
        }

        /// <summary>
        /// Cancels this task and then every attached child, recursively through their own Cancel.
        /// It does not wait for running work to stop.
        /// </summary>
        public void Cancel()
        {
            _cancellationTokenSource.Cancel();
            foreach (var child in _children)
            {
                child.Cancel();
            }
        }

        /// <summary>
        /// Only the token source is released. CancellationTokenSource.Cancel throws
        /// ObjectDisposedException after disposal, so Cancel must not be called on a disposed task.
        /// </summary>
        public void Dispose()
        {
            _cancellationTokenSource.Dispose();
        }

        /// <summary>
        /// Appends without checking for duplicates, so a child attached twice is polled twice in
        /// each RunChildren.
        /// </summary>
        public void AttachChildren(IEnumerable<ICollectorTask> children)
        {
            _children.AddRange(children);
        }

        /// <summary>
        /// Reads the host row and logs its id and address. The _host field used by the rest of the
        /// task keeps its current values.
        /// </summary>
        public async Task UpdateHost()
        {
            var host = await _hostRepository.FindOne(_host.Id);
            _log.Debug($"Loaded data for {host.Id}-{host.IpAddress}");
        }

        /// <summary>
        /// Returns false only while a suppression window is open. Both DoNotMonitorStart and
        /// DoNotMonitorDurationMins must be set for a window to exist. Example: start 10:00 with 30
        /// minutes blocks polling until 10:30, and the first poll after that clears both fields.
        /// </summary>
        private async Task<bool> CanRun()
        {
            var result = true;
            if (_host.DoNotMonitorDurationMins != null && _host.DoNotMonitorStart != null)
            {
                // Time comes from an NTP query against the public pool, and falls back to local
                // UTC when that query yields null.
                var now = await Ntp.GetNetworkTime("pool.ntp.org").ConfigureAwait(false) ?? DateTime.UtcNow;

                // The comparison is strict, so at exactly start plus duration the window counts as
                // over and the host is polled.
                if (_host.DoNotMonitorStart.Value.AddMinutes(_host.DoNotMonitorDurationMins.Value) > now)
                {
                    _log.Info(
                        $"Collecting for host with id {_host.Id} is postponed because of DoNotMonitorIntervalMins");
                    result = false;
                }
                else
                {
                    _log.Info($"Clearing DoNotMonitorStart for {_host.Id}");
                    // The fields are cleared in memory and persisted, so later polls skip the
                    // window check and the NTP query altogether.
                    _host.DoNotMonitorStart = null;
                    _host.DoNotMonitorDurationMins = null;
                    await _hostRepository.UpdateDoNotMonitor(_host.Id, _host.DoNotMonitorStart,
                        _host.DoNotMonitorDurationMins).ConfigureAwait(false);
                }
            }

            return result;
        }

        /// <summary>
        /// Chooses between the monitoring path and the service or firmware-update path. It turns
        /// unexpected exceptions into an ERROR result, and after every poll that was not cancelled
        /// it updates inventory status and sends status notifications.
        /// </summary>
        private async Task<CollectedHostResult> RunInternal()
        {
            _log.Info($"Host with ID={_host.Id} poll started");

            // Taken before any device traffic. It reaches CoreService.ProcessHostStatus only on
            // the successful monitoring path, through ProcessResult.
            var currentTimeMs = DateTimeOffset.Now.ToUnixTimeMilliseconds();

            // Default MISSED result. It is returned unchanged only when the poll is cancelled
            // before any branch replaces it.
            var result = new CollectedHostResult(_host.Id, _host.HostType.Name, _host.Model.FormFactor, HostStatus.MISSED, null, false);

            var cancelled = false;
            try
            {
                // Only the retry timeout is copied from the stored settings into the model that is
                // passed down to every collector call in this poll.
                var retryTimeoutInMs = (await _dynamicCompensationSettingsSettingsService.GetSettings().ConfigureAwait(false)).RetryTimeoutInMs;
                var dynamicCompensationSettings = new DynamicCompensationSettingsModel
                {
                    RetryTimeoutInMs = retryTimeoutInMs
                };
                // A host in MONITORING mode whose state is UPDATE takes the else branch and, since
                // its mode is not SERVICE, reports UPDATE.
                if (_host.DeviceMode == DeviceModes.MONITORING && _host.GetState() != HostStatus.UPDATE)
                {
                    result = await RunTaskForMonitoringHost(result, currentTimeMs, dynamicCompensationSettings).ConfigureAwait(false);
                    _log.Debug($"Finish process data for host={_host.Id}");
                }
                else
                {
                    if (_host.DeviceMode == DeviceModes.SERVICE)
                    {
                        result = new CollectedHostResult(_host.Id, _host.HostType.Name, _host.Model.FormFactor, HostStatus.MAINTENANCE, "Устройство в сервисном режиме");
                    }
                    else
                    {
                        result = new CollectedHostResult(_host.Id, _host.HostType.Name, _host.Model.FormFactor, HostStatus.UPDATE, "Обновление FW");
                    }
                    // Children are still polled and attached in service or update mode.
                    // ProcessHostStatus is then called without a timestamp.
                    await RunChildren(result).ConfigureAwait(false);
                    await _coreService.ProcessHostStatus(_host, result, dynamicCompensationSettings, reCollectData: ReCollectData).ConfigureAwait(false);
                }
            }
            catch (VallalinCancelledException)
            {
                // Cancellation skips the status logging and notifications in the finally block,
                // but the SNMP and G cache reset below still runs.
                cancelled = true;
                _log.Info($"Collect is cancelled for host {_host.Id}");
            }
            catch (Exception e)
            {
                // Any other exception becomes ERROR and is written as the polling status. The
                // stored host state is rewritten, and maintenance cache invalidation is signalled,
                // only when the host is not already in ERROR.
                _log.Error($"Error in {GetType().Name} {Environment.NewLine} {e}, host id {_host.Id}");
                result = new CollectedHostResult(_host.Id, _host.HostType.Name, _host.Model.FormFactor, HostStatus.ERROR,
                    $"Error in {GetType().Name}");
                await _hostService.SetHostPollingStatus(_host, result.HostStatus, result.Message).ConfigureAwait(false);
                if (_host.GetState() != HostStatus.ERROR)
                {
                    await _hostRepository.UpdateHostParametersSafe(_host.Id, new HostParametersUpdateInfo {State = result.HostStatus.ToString("G"), UpdateState = true}).ConfigureAwait(false);
                    _cacheInvalidator.NotifyHostMaintenance();
                }
            }
            finally
            {
                if (!cancelled)
                {
                    LogStatuses(result);
                    _inventoryService.UpdateStatusFor(_host, result.HostStatus);
                    // The collector status read from the host service is parsed
                    // case-insensitively. Enum.Parse throws on a name that HostStatus does not
                    // define.
                    _coreService.NotifyAboutStatusChangedFromAnyToCollectorFail(_host.Id, Enum.Parse<HostStatus>((await _hostService.GetCollectorStatus(_host).ConfigureAwait(false)).Status, true), result);
                }

                // For SNMP and the collector's own (G) hosts, the device cache and per-poll state
                // are reset after every poll, so each run reads fresh values and fetches events
                // starting from the stored attribute.
                if (_host.Model.GetDataSource() is DataSource.SNMP or DataSource.G)
                {
                    _log.Debug($"Start clear cache for host={_host.Id}");
                    ClearCacheForHost();
                    CollectedVariables.Clear();
                    _lastEventId = 0;
                }
            }
            return result;
        }

        /// <summary>
        /// Loads the profile, runs the collection chain, then always runs ProcessResult, even after
        /// an error, so that children are polled and a status is processed. It returns the
        /// collection result, not the status that ProcessResult computes.
        /// </summary>
        private async Task<CollectedHostResult> RunTaskForMonitoringHost(CollectedHostResult result, long currentTimeMs, DynamicCompensationSettingsModel dynamicCompensationSettings)
        {
            try
            {
                _log.Debug($"Start collect data for host={_host.Id}");
                // Looked up by model id and the host's profile id. A null profile means the model
                // is unsupported, and the poll reports ERROR.
                _profile = await _profileService.TryFindProfile(_host.Model.Id, _host.ProfileId).ConfigureAwait(false);
                // Presence-condition data starts empty in each poll, so values from an earlier run
                // never leak into this one.
                _presenceConditionsVarData = new();

                if (_profile != null)
                {
                    result = await RunTaskForSupportedHost(result, dynamicCompensationSettings).ConfigureAwait(false);
                }
                else
                {
                    result = new CollectedHostResult(_host.Id, _host.HostType.Name, _host.Model.FormFactor, HostStatus.ERROR, $"Модель {_host.Model.Name} не поддерживается");
                }
            }
            catch (Exception e) when (e is not VallalinCancelledException)
            {
                // The filter lets VallalinCancelledException pass through to RunInternal. Every
                // other exception becomes ERROR with the whole exception text as its message.
                _log.Error($"Error in {GetType().Name} {Environment.NewLine} {e}, host id {_host.Id}");
                result = new CollectedHostResult(_host.Id, _host.HostType.Name, _host.Model.FormFactor, HostStatus.ERROR, $"{e}");
            }
            _log.Debug($"Finish collect data for host={_host.Id}");

            var newStatus = await ProcessResult(result, currentTimeMs, dynamicCompensationSettings).ConfigureAwait(false);

            // Когда происходит ошибка, то мы clearcache (почистили), потом dal данные с устройства получить не можем, собрали данные с IPMI и выходим из метода ошибка
            // (почистили и зависли) надо ещё раз собрать только сам dal без plc и mega - нам, это нужно для логирования дал (2 запроса)
            if (_configService.ExtLoggingByErrors
                && newStatus is HostStatus.MEDIAERROR or HostStatus.TEMPERROR
                && _host.Model.GetDataSource() == DataSource.SNMP)
            {
                // Clearing the collector cache first makes the logging pass read the device again
                // instead of reusing values cached from the failed collection.
                ClearCacheForHost();
                await CollectAndSaveLoggingData(dynamicCompensationSettings).ConfigureAwait(false);
            }

            return result;
        }

        /// <summary>
        /// Pings before any device query. No ping data gives MISSED with an empty message, no
        /// answer gives ERROR_OUTPUT, and only an available host goes on to the collection chain.
        /// </summary>
        private async Task<CollectedHostResult> RunTaskForSupportedHost(CollectedHostResult result,
            DynamicCompensationSettingsModel dynamicCompensationSettings)
        {
            var pingResult = await PingExecutor.Ping(_pingService, _host, HostInfo, () => _cancellationTokenSource.Token.IsCancellationRequested).ConfigureAwait(false);

            if (pingResult.NoData)
            {
                result = new CollectedHostResult(_host.Id, _host.HostType.Name, _host.Model.FormFactor, HostStatus.MISSED, string.Empty);
            }
            else if (pingResult.Available)
            {
                _log.Debug($"Finish ping data for host={_host.Id}");
                result = await RunTaskForAvailableHost(result, dynamicCompensationSettings).ConfigureAwait(false);
            }
            else
            {
                result = new CollectedHostResult(_host.Id, _host.HostType.Name, _host.Model.FormFactor, HostStatus.ERROR_OUTPUT, "PING не ответил");
            }

            return result;
        }

        /// <summary>
        /// Stages run in this order: power, GUID, index actualisation, inventory, sensors, device
        /// time, state. Each stage starts only if the previous one left Exception false, so the
        /// first failing stage's result is the one returned.
        /// </summary>
        private async Task<CollectedHostResult> RunTaskForAvailableHost(CollectedHostResult result,
            DynamicCompensationSettingsModel dynamicCompensationSettings)
        {

            result = await CheckPowerStatusIfPossible(result, dynamicCompensationSettings).ConfigureAwait(false);
            if (!result.Exception)
            {
                result = await CheckGuid(result, dynamicCompensationSettings).ConfigureAwait(false);
                if (!result.Exception)
                {
                    var actualizeIndexesResult = await ActualizeListBlocksWithStringIndices(result, dynamicCompensationSettings).ConfigureAwait(false);
                    result = actualizeIndexesResult.Item2;
                    var indexesWereChanged = actualizeIndexesResult.Item1;
                    if (!result.Exception)
                    {
                        CollectedDeviceData inventoryData;
                        // Changed list-block indices force fresh inventory even when the inventory
                        // service would otherwise serve cached data, because slot positions have
                        // moved.
                        if (indexesWereChanged || _inventoryService.ShouldCollectInventoryData(_host))
                        {
                            _log.Debug($"Start collect inventory for host={_host.Id}");
                            var inventoryResult = await CollectInventoryData(dynamicCompensationSettings).ConfigureAwait(false);
                            if (!inventoryResult.Exception)
                            {
                                inventoryData = inventoryResult.Data;
                                // Saved only on success, so a failed inventory pass keeps the
                                // previous stored inventory.
                                _inventoryService.SaveInventoryData(_host, inventoryData);
                            }
                            else
                            {
                                // The failed inventory result replaces the running result, and the
                                // null inventory data then skips the sensor pass.
                                result = inventoryResult;
                                inventoryData = null;
                            }
                            _log.Debug($"Finish collect inventory for host={_host.Id}");
                        }
                        else
                        {
                            // Cached inventory may be null. In that case sensors are skipped and
                            // result.State stays null, so RunChildren builds a state later from
                            // the current result.
                            inventoryData = _inventoryService.GetInventoryData(_host);
                        }

                        if (inventoryData != null)
                        {
                            _log.Debug($"Start collect sensors for {_host.Id}");
                            result = await CollectSensorsData(inventoryData, dynamicCompensationSettings).ConfigureAwait(false);
                            // Overlays the values of well-known variables, such as the power
                            // status read earlier, onto the matching entries in the collected
                            // data.
                            AddDataForCollectedVariables(result);
                            _log.Debug($"Finish collect sensors for host={_host.Id}");
                            if (!result.Exception)
                            {
                                // Device time is read only after a successful sensor pass. A
                                // failed read here escapes to RunTaskForMonitoringHost and turns
                                // the poll into ERROR.
                                await ProcessDeviceTime().ConfigureAwait(false);

                                result.State = new StateInfo(_profile, result.Data,
                                    _host.Id, _host.Guid, _host.SerialNumber, _host.IpAddress, _host.ControllerIp2,
                                    _inventoryService.GetInventoryDataTimestamp(_host), DateTime.UtcNow,
                                    result.HostStatus, _host.Name);
                                // Initialize is awaited here because StateInfo needs data from the
                                // device profile repository before ProcessResult and the
                                // notification rules read it.
                                await result.State.Initialize(_deviceProfileRepository).ConfigureAwait(false);
                            }
                        }
                    }
                }
            }
            return result;
        }

        /// <summary>
        /// Reads the power status through PowerStatusChecker. A null variable in the third tuple
        /// item, or a first item that is not false, leaves the incoming result unchanged.
        /// Connection, authorisation and other Vallalin failures map to ERROR_OUTPUT,
        /// WRONG_CREDENTIALS and ERROR; cancellation and non-Vallalin exceptions propagate.
        /// ProcessResult passes ignoreCache as true to force a fresh read.
        /// </summary>
        private async Task<CollectedHostResult> CheckPowerStatusIfPossible(CollectedHostResult collectedHostResult,
            DynamicCompensationSettingsModel dynamicCompensationSettings, bool ignoreCache = false)
        {
            try
            {
                var powerStatus = await PowerStatusChecker
                    .Check(HostInfo, _profile, dynamicCompensationSettings, _deviceModelDataCollector,
                        () => _cancellationTokenSource.Token.IsCancellationRequested, ignoreCache).ConfigureAwait(false);
                if (powerStatus.Item3 != null)
                {
                    // The variable is kept even when power is off, so it is passed to later passes
                    // and merged into sensor data whenever those run.
                    CollectedVariables.Add(powerStatus.Item3);
                    if (powerStatus.Item1 == false)
                    {
                        return new CollectedHostResult(_host.Id, _host.HostType.Name, _host.Model.FormFactor, HostStatus.POWER_ERROR, powerStatus.Item2);
                    }
                }
            }
            catch (VallalinNotConnectedException e)
            {
                return new CollectedHostResult(_host.Id, _host.HostType.Name, _host.Model.FormFactor, HostStatus.ERROR_OUTPUT, e.Message);
            }
            catch (VallalinNotAuthorizedException e)
            {
                return new CollectedHostResult(_host.Id, _host.HostType.Name, _host.Model.FormFactor, HostStatus.WRONG_CREDENTIALS, e.Message);
            }
            catch (VallalinException e) when (e is not VallalinCancelledException)
            {
                return new CollectedHostResult(_host.Id, _host.HostType.Name, _host.Model.FormFactor, HostStatus.ERROR, e.Message);
            }

            return collectedHostResult;
        }


        /// <summary>
        /// Runs only when the profile defines a GUID well-known variable. A missing, undefined or
        /// unparsable value gives ERROR. A first GUID is stored. A GUID that differs from the
        /// stored one puts the host into service mode, clears its licence flag and returns
        /// MAINTENANCE with GuidChanged set.
        /// </summary>
        private async Task<CollectedHostResult> CheckGuid(CollectedHostResult result,
            DynamicCompensationSettingsModel dynamicCompensationSettings)
        {
            
            if (_profile.WellKnownVariables.TryGetValue(WellKnownVariables.Guid, out var guidVar))
            {
                try
                {
                    var guidVarData = await _deviceModelDataCollector
                        .CollectVariable(guidVar, HostInfo, () => _cancellationTokenSource.Token.IsCancellationRequested,
                            dynamicCompensationSettings, null, true, true).ConfigureAwait(false);
                    if (guidVarData.Data?.Value != null && !guidVarData.Data.IsUndefined)
                    {
                        if (Guid.TryParse(guidVarData.Data.Value.ToString(), out var guid))
                        {
                            // The change branch needs a stored GUID. An equal GUID falls through
                            // both branches and leaves the result unchanged.
                            if (_host.DeviceGuid != null && (_host.DeviceGuid != guid))
                            {
                                _log.Debug($"Old guid:{_host.DeviceGuid}, new guid: {guid}");
                                _host.DeviceGuid = guid;
                                await _hostRepository.UpdateDeviceGuid(_host.Id, guid).ConfigureAwait(false);
                                // SetDeviceMode receives a freshly loaded entity. The in-memory
                                // _host mode and licence fields are then set by hand, so the rest
                                // of this poll sees the service mode as well.
                                var host = await _hostRepository.FindOne(_host.Id).ConfigureAwait(false);
                                await _hostService.SetDeviceMode(host, DeviceModes.SERVICE, false, null).ConfigureAwait(false);
                                _host.DeviceMode = DeviceModes.SERVICE;
                                _host.IsLicensed = false;
                                result = new CollectedHostResult(result.HostId, result.HostType, result.FormFactor, HostStatus.MAINTENANCE,
                                    "Устройство переведено в Сервисный режим, изменился GUID", true);
                                result.GuidChanged = true;
                            }
                            else if (_host.DeviceGuid == null)
                            {
                                _host.DeviceGuid = guid;
                                await _hostRepository.UpdateDeviceGuid(_host.Id, guid).ConfigureAwait(false);
                            }
                        }
                        else
                        {
                            return new CollectedHostResult(_host.Id,  _host.HostType.Name, _host.Model.FormFactor, HostStatus.ERROR,
                                "Неверный формат GUID-а с устройства");
                        }
                    }
                    else
                    {
                        return new CollectedHostResult(_host.Id,  _host.HostType.Name, _host.Model.FormFactor, HostStatus.ERROR,
                            "Не удалось получить GUID с устройства");
                    }
                }
                catch (VallalinNotAuthorizedException e)
                {
                    return new CollectedHostResult(_host.Id,  _host.HostType.Name, _host.Model.FormFactor, HostStatus.WRONG_CREDENTIALS, e.Message);
                }
                catch (VallalinException e) when (e is not VallalinCancelledException)
                {
                    return new CollectedHostResult(_host.Id,  _host.HostType.Name, _host.Model.FormFactor, HostStatus.ERROR, e.Message);
                }
            }

            return result;
        }

        /// <summary>
        /// Inventory-scope pass of CollectHost. On success the result keeps MISSED with an empty
        /// message, because the caller reads only its Data and Exception. Failures map exactly as
        /// in CheckPowerStatusIfPossible.
        /// </summary>
        private async Task<CollectedHostResult> CollectInventoryData(DynamicCompensationSettingsModel dynamicCompensationSettings)
        {
            var result = new CollectedHostResult(_host.Id, _host.HostType.Name, _host.Model.FormFactor, HostStatus.MISSED, string.Empty, false);
            try
            {
                result.Data = await _deviceModelDataCollector.CollectHost(HostInfo, _profile, dynamicCompensationSettings, _presenceConditionsVarData,
                    () => _cancellationTokenSource.Token.IsCancellationRequested,
                    wellKnownVariables: CollectedVariables.Select(x => x.Var),
                    variableScopeFilter: VariableScope.Inventory,
                    listBlockNameToStringIndicesCache: _listBlockNameToStringIndices).ConfigureAwait(false);
            }
            catch (VallalinNotConnectedException e)
            {
                result = new CollectedHostResult(_host.Id, _host.HostType.Name, _host.Model.FormFactor, HostStatus.ERROR_OUTPUT, e.Message);
            }
            catch (VallalinNotAuthorizedException e)
            {
                result = new CollectedHostResult(_host.Id, _host.HostType.Name, _host.Model.FormFactor, HostStatus.WRONG_CREDENTIALS, e.Message);
            }
            catch (VallalinException e) when (e is not VallalinCancelledException)
            {
                result = new CollectedHostResult(_host.Id, _host.HostType.Name, _host.Model.FormFactor, HostStatus.ERROR, e.Message);
            }

            return result;
        }

        /// <summary>
        /// Sensor-scope pass of CollectHost. It merges inventory first and sensor data second into
        /// a new container, then appends the well-known variables to their blocks. The result
        /// starts as WORKING.
        /// </summary>
        private async Task<CollectedHostResult> CollectSensorsData(CollectedDeviceData inventoryData,
            DynamicCompensationSettingsModel dynamicCompensationSettings)
        {
            var result = new CollectedHostResult(_host.Id, _host.HostType.Name, _host.Model.FormFactor, HostStatus.WORKING, "Данные получены", false);

            var data = new CollectedDeviceData();
            try
            {
                var sensorsData = await _deviceModelDataCollector.CollectHost(HostInfo, _profile,
                    dynamicCompensationSettings, _presenceConditionsVarData,
                    () => _cancellationTokenSource.Token.IsCancellationRequested,
                    wellKnownVariables: CollectedVariables.Select(x => x.Var),
                    variableScopeFilter: VariableScope.Sensor,
                    listBlockNameToStringIndicesCache: _listBlockNameToStringIndices).ConfigureAwait(false);
                data.MergeWith(inventoryData);
                data.MergeWith(sensorsData);
                foreach (var collectedVariable in CollectedVariables)
                {
                    // The indexer requires each well-known variable's block to be present in the
                    // merged data. Otherwise it throws KeyNotFoundException, which is not a
                    // VallalinException and ends as ERROR in RunTaskForMonitoringHost.
                    data.Data[collectedVariable.Var.Block.Name].Add(collectedVariable);
                }
                result.Data = data;
            }
            catch (VallalinNotConnectedException e)
            {
                result = new CollectedHostResult(_host.Id, _host.HostType.Name, _host.Model.FormFactor, HostStatus.ERROR_OUTPUT, e.Message);
            }
            catch (VallalinNotAuthorizedException e)
            {
                result = new CollectedHostResult(_host.Id, _host.HostType.Name, _host.Model.FormFactor, HostStatus.WRONG_CREDENTIALS, e.Message);
            }
            catch (VallalinException e) when (e is not VallalinCancelledException)
            {
                result = new CollectedHostResult(_host.Id, _host.HostType.Name, _host.Model.FormFactor, HostStatus.ERROR, e.Message);
            }

            if (!result.Exception)
            {
                // With an SNMP community set, the result becomes WRONG_CREDENTIALS when every
                // variable in every block has null data or a null value. All is true on empty
                // collections, so data with no variables at all also gives this result.
                if (_host.SnmpCommunity != null && result.Data.Data.All(x => x.Value.All(y => y.Data?.Value == null)))
                {
                    return new CollectedHostResult(_host.Id, _host.HostType.Name, _host.Model.FormFactor, HostStatus.WRONG_CREDENTIALS,
                        "Устройство не вернуло данные. Неверное community?");
                }
            }
            
            if (!result.Exception)
            {
                // Events are processed only for the "netapp" events source and only after a
                // successful sensor pass. Errors from ProcessEvents are not caught here.
                if (_profile.Model.EventsSource == "netapp")
                {
                    await ProcessEvents().ConfigureAwait(false);
                }
            }

            return result;
        }


        /// <summary>
        /// For every list block with an index source, compares the indices now on the device with
        /// the previous ones, taken from the cache or the database. Slots that disappeared are
        /// marked missed, new slots get parameter rows for each variable, and slots that moved or
        /// come back have their rows updated. It returns whether any rows were written, together
        /// with the result.
        /// </summary>
        private async Task<Tuple<bool, CollectedHostResult>> ActualizeListBlocksWithStringIndices(CollectedHostResult result,
            DynamicCompensationSettingsModel dynamicCompensationSettings)
        {
            var indexesWereChanged = false;
            try
            {
                var parametersToBeSaved = new HashSet<DeviceModelParameterEntity>(new DeviceModelParameterEntityComparer());
                var parametersToBeRemoved = new Dictionary<int, HashSet<string>>();
                foreach (var listBlock in _profile.ListBlocks.Where(x => x.IndexSource != null))
                {
                    // Current indices for the block come as tuples of string index, numeric index
                    // and missed flag, and they seed the new cache entry below.
                    var indices = await _deviceModelDataCollector
                        .CollectStringIndices(HostInfo, listBlock, dynamicCompensationSettings, () => _cancellationTokenSource.Token.IsCancellationRequested).ConfigureAwait(false);
                    // On a cache miss, the stored parameter rows of the block's first variable
                    // stand for the whole block. Without a variable or a variable id, the old list
                    // is empty and every current index counts as new.
                    if (!_listBlockNameToStringIndices.TryGetValue(listBlock.Name, out var oldStringIndices))
                    {
                        var anyVarFromListBlock = listBlock.Vars.FirstOrDefault();
                        if (anyVarFromListBlock?.Id != null)
                        {
                            var parameters = await _deviceProfileRepository.GetHostParametersFromApiVariable(
                                anyVarFromListBlock.Id.Value, _host.Id).ConfigureAwait(false);
                            // Rows are ordered by Index. The numeric index is kept only when the
                            // block's EndIndex is above -1, otherwise it is null.
                            oldStringIndices = parameters.OrderBy(x => x.Index).Select(x=>new Tuple<string, int?, bool>(x.StringIndex, listBlock.EndIndex > -1 ? x.Index : null, x.Missed))
                                .ToArray();
                        }
                    }

                    oldStringIndices ??= Array.Empty<Tuple<string, int?, bool>>();
                    var allIndexes = indices.ToHashSet();

                    // A slot without a string index is compared by a synthetic key built from its
                    // numeric index. Example: (null, 3, false) becomes the prefix followed by
                    // "_3:".
                    var oldStringOnlyIndices = oldStringIndices.Select(x=>x.Item1 ?? GenerateStringIndexValue(x.Item2)).ToArray();
                    var indicesOnly = indices.Select(x=>x.Item1 ?? GenerateStringIndexValue(x.Item2)).ToArray();

                    // The old keys take the role of the stored list and the current keys the role
                    // of the new one. The three result lists are then used as gone, new and
                    // matched keys.
                    var diff = DbInspectHelper.CompareIdList(oldStringOnlyIndices, indicesOnly, true);

                    if (diff.DbIdsNotExistsInJson.Count > 0)
                    {
                        var outdatingIndexes = new HashSet<string>();
                        foreach (var missedIndex in diff.DbIdsNotExistsInJson)
                        {
                            // Look-ups here compare the raw stored string index. A synthetic key
                            // built from a null string index finds no match: such a slot has no
                            // row to mark by string index and no item to keep, so it is passed by.
                            var indexInfo = oldStringIndices.Where(x => x.Item1 == missedIndex).FirstOrDefault();
                            if (indexInfo == null) continue;
                            // Rows already marked missed are not marked again, but every gone slot
                            // is kept in the cache with missed set to true, so it is still
                            // remembered in later polls.
                            if (!indexInfo.Item3)
                            {
                                outdatingIndexes.Add(missedIndex);
                            }

                            // Tuples compare by value, so a gone slot that is identical to a
                            // current one collapses into a single cache entry.
                            allIndexes.Add(new(missedIndex, indexInfo.Item2, true));
                        }

                        if (outdatingIndexes.Count > 0)
                        {
                            // Keyed by list-block id. The rows are marked missed in a single call
                            // after all blocks have been processed.
                            parametersToBeRemoved.Add((int)listBlock.Id, outdatingIndexes);
                        }
                    }

                    foreach (var variable in listBlock.Vars)
                    {
                        HashSet<DeviceModelParameterEntity> parameters = null;
                        foreach (var missingStringIndex in diff.JsonIdsNotExistsInDb)
                        {
                            // Example: with StartIndex 1 and current keys ["a","b","c"], a new "c"
                            // gets index 3. Array.IndexOf returns the first match, so duplicate
                            // keys share one position.
                            var index = Array.IndexOf(indicesOnly, missingStringIndex) + listBlock.StartIndex;
                            // Stripping the synthetic prefix leaves an empty string, which is
                            // stored as a null string index, so such rows keep only their numeric
                            // index.
                            var missingStringIndexEscaped = Regex.Replace(missingStringIndex, PATTERN, string.Empty);
                            if (missingStringIndexEscaped == string.Empty)
                            {
                                missingStringIndexEscaped = null;
                            }

                            var dmp = Vallalin31DbCompatibilityChecks.GenerateDMPForVariable(variable, index, 1, missingStringIndexEscaped);
                            var dbDmp = DbInspector.MakeDeviceModelParameterEntity(dmp, _host.Id);
                            // The entity comparer collapses duplicate rows that are added for the
                            // same parameter.
                            parametersToBeSaved.Add(dbDmp);
                        }

                        // Matched rows are found by their stored StringIndex, and only rows whose
                        // Index differs from the current position or which are marked missed are
                        // rewritten.
                        foreach (var existingStringIndex in diff.MatchedIds)
                        {
                            var actualIndex = Array.IndexOf(indicesOnly, existingStringIndex) + listBlock.StartIndex;
                            // Rows are loaded at most once per variable and only when there are
                            // matched keys. The reset below makes the next variable load its own
                            // rows.
                            parameters ??= await _deviceProfileRepository.GetHostParametersFromApiVariable(variable.Id.Value, _host.Id).ConfigureAwait(false);
                            foreach (var parameter in parameters.Where(x => x.StringIndex == existingStringIndex && (x.Index != actualIndex || x.Missed)))
                            {
                                parameter.Index = actualIndex;
                                parameter.Missed = false;
                                parametersToBeSaved.Add(parameter);
                            }
                        }

                        parameters = null;
                    }
                    // The cache entry holds the current slots plus the gone ones, and replaces
                    // whatever was stored for this block name.
                    _listBlockNameToStringIndices.AddOrUpdate(listBlock.Name, allIndexes.ToArray());
                }

                // All database writes happen after the loop, first marking rows missed, then
                // saving, then publishing the parameter-set change for this host.
                if (parametersToBeRemoved.Count > 0)
                {
                    await _deviceProfileRepository.ChangeParametersMissed(parametersToBeRemoved, _host.Id, true).ConfigureAwait(false);
                }

                if (parametersToBeSaved.Count > 0)
                {
                    await _deviceProfileRepository.SaveParameters(parametersToBeSaved).ConfigureAwait(false);
                }

                if (parametersToBeSaved.Count > 0 || parametersToBeRemoved.Count > 0)
                {
                    // Forces the inventory pass in RunTaskForAvailableHost, because the parameter
                    // rows behind the inventory have changed.
                    indexesWereChanged = true;
                    _redisPubSubRepository.Pub(CacheInvalidationRedisChannels.ParameterSetChanged, _host.Id.ToString());
                }
            }
            catch (VallalinNotConnectedException e)
            {
                // Failures map as in the other stages. The flag is true only if the writes and the
                // flag assignment above completed before the exception.
                return new Tuple<bool, CollectedHostResult>(indexesWereChanged, new CollectedHostResult(_host.Id, _host.HostType.Name, _host.Model.FormFactor, HostStatus.ERROR_OUTPUT, e.Message));
            }
            catch (VallalinNotAuthorizedException e)
            {
                return new Tuple<bool, CollectedHostResult>(indexesWereChanged, new CollectedHostResult(_host.Id, _host.HostType.Name, _host.Model.FormFactor, HostStatus.WRONG_CREDENTIALS, e.Message));
            }
            catch (VallalinException e) when (e is not VallalinCancelledException)
            {
                return new Tuple<bool, CollectedHostResult>(indexesWereChanged, new CollectedHostResult(_host.Id, _host.HostType.Name, _host.Model.FormFactor, HostStatus.ERROR, e.Message));
            }

            return new Tuple<bool, CollectedHostResult>(indexesWereChanged, result);
        }

        /// <summary>
        /// Reads the device clock, when the profile defines it, and stores the offset from local
        /// time at most once every ten minutes. Example: now 12:00:00 and device 11:59:58 give
        /// TimeDiffMs 2000. The read itself is outside the try, so only conversion and storage
        /// errors are logged and ignored.
        /// </summary>
        private async Task ProcessDeviceTime()
        {
            if (_profile.WellKnownVariables.TryGetValue(WellKnownVariables.DeviceTime, out var deviceTimeVar))
            {
                var deviceTimeData = await _deviceModelDataCollector
                    .CollectVariable(deviceTimeVar, HostInfo, () => _cancellationTokenSource.Token.IsCancellationRequested, null, null, false, false).ConfigureAwait(false);
                if (deviceTimeData.Data?.Value != null && !deviceTimeData.Data.IsUndefined)
                {
                    try
                    {
                        var deviceTime = Convert.ToDateTime(deviceTimeData.Data.Value,
                            CultureInfo.InvariantCulture);
                        // Local time is used here, and DiffUpdateTime is stored in the same local
                        // time, so the ten-minute check compares like with like.
                        var nowTime = DateTime.Now;

                        // Updates when no time was stored yet or more than ten minutes have
                        // passed, which keeps database writes down to one per interval.
                        if (_host.DiffUpdateTime == null || (nowTime - _host.DiffUpdateTime > TimeSpan.FromMinutes(10)))
                        {
                            _host.DiffUpdateTime = nowTime;
                            _host.TimeDiffMs = (long)(nowTime - deviceTime).TotalMilliseconds;
                            await _hostRepository.UpdateDeviceTime(_host.Id, _host.DiffUpdateTime, _host.TimeDiffMs).ConfigureAwait(false);
                        }
                    }
                    catch (Exception e) when (e is not VallalinCancelledException)
                    {
                        _log.Error($"Error during processing device time: {deviceTimeData.Data.Value}.{Environment.NewLine}{e}");
                    }
                }
            }
        }

        /// <summary>
        /// Polls the children, pings again and re-checks power with the cache ignored. Any failure
        /// is written into the same result object in place. A failed result goes to
        /// ProcessHostStatus without a timestamp and skips the notification rules.
        /// </summary>
        private async Task<HostStatus> ProcessResult(CollectedHostResult result, long currentTimeMs,
            DynamicCompensationSettingsModel dynamicCompensationSettings)
        {
            // RunChildren also builds result.State when it is missing, which the branches below
            // require, since they write DeviceStatus into it.
            await RunChildren(result).ConfigureAwait(false);

            var pingResult = await PingExecutor.Ping(_pingService, _host, HostInfo, () => _cancellationTokenSource.Token.IsCancellationRequested).ConfigureAwait(false);
            
            if (pingResult.NoData)
            {
                result.HostStatus = HostStatus.MISSED;
                result.Exception = true;
                // Data is dropped on every failure branch, so CoreService sees only the status and
                // the message.
                result.Data = null;
                result.State.Monitoring.DeviceStatus = result.HostStatus;
            }
            else if (!pingResult.Available)
            {
                result.HostStatus = HostStatus.ERROR_OUTPUT;
                result.Exception = true;
                result.Message = "PING не ответил";
                result.Data = null;
                result.State.Monitoring.DeviceStatus = result.HostStatus;
            }
            else
            {
                // Returns the result passed in when power is fine, so the Exception check below is
                // true only for a new failure found by the re-check.
                var powerCheckResult =
                    await CheckPowerStatusIfPossible(result, dynamicCompensationSettings, true).ConfigureAwait(false);
                _log.Debug($"Re-check power status for {_host.Id}: {powerCheckResult.State}-{powerCheckResult.Message}");
                if (powerCheckResult.Exception)
                {
                    result.HostStatus = powerCheckResult.HostStatus;
                    result.Exception = powerCheckResult.Exception;
                    result.Message = powerCheckResult.Message;
                    result.Data = null;
                    result.State.Monitoring.DeviceStatus = result.HostStatus;
                }
            }

            if (result.Exception)
            {
                // Earlier stages may also have set Exception, so any failed poll takes this path.
                return await _coreService.ProcessHostStatus(_host, result, dynamicCompensationSettings, reCollectData: ReCollectData).ConfigureAwait(false);
            }

            var hostStatus = await _coreService.ProcessHostStatus(_host, result, dynamicCompensationSettings, currentTimeMs, ReCollectData).ConfigureAwait(false);
            
            // Notification rules run only for successful polls and receive the status that
            // ProcessHostStatus returned.
            await _notificationRuleManager.ProcessNotifications(_host, _profile, result, hostStatus).ConfigureAwait(false);
            
            return hostStatus;
        }

        /// <summary>
        /// Logs ERROR as an error and WRONG_CREDENTIALS, ERROR_OUTPUT and POWER_ERROR as warnings.
        /// Every other status is not logged here.
        /// </summary>
        private void LogStatuses(CollectedHostResult result)
        {
            if (result.HostStatus == HostStatus.ERROR)
            {
                _log.Error($"Host {_host.IpAddress} Model {_host.Model.Name} has {result.HostStatus:G} status due to {result.Message}");
            }
            else if (result.HostStatus == HostStatus.WRONG_CREDENTIALS
                     || result.HostStatus == HostStatus.ERROR_OUTPUT
                     || result.HostStatus == HostStatus.POWER_ERROR)
            {
                _log.Warn($"Host {_host.IpAddress} Model {_host.Model.Name} has {result.HostStatus:G} status due to {result.Message}");
            }
        }

        /// <summary>
        /// Ensures result.State exists, then runs every child in sequence and sorts the child
        /// states that come back into the parent state.
        /// </summary>
        private async Task RunChildren(CollectedHostResult result)
        {
            if (result.State == null)
            {
                // The profile is looked up again because _profile is not loaded on the service and
                // update path.
                var profile = await _profileService.TryFindProfile(_host.Model.Id, _host.ProfileId).ConfigureAwait(false);
                result.State = new StateInfo(profile, result.Data,
                    _host.Id, _host.Guid, _host.SerialNumber, _host.IpAddress, _host.ControllerIp2,
                    _inventoryService.GetInventoryDataTimestamp(_host), DateTime.UtcNow,
                    result.HostStatus, _host.Name);
            }

            if (_children.Count > 0)
            {
                var childResults = new List<CollectedHostResult>();
                foreach (var child in _children)
                {
                    // Each child goes through its own Run, with its own suppression check and
                    // distributed lock but without the semaphore.
                    var childResult = await child.Run().ConfigureAwait(false);
                    childResults.Add(childResult);
                }

                // Cancellation is checked only after all children have finished, and it stops the
                // parent before any child state is attached.
                if (_cancellationTokenSource.Token.IsCancellationRequested)
                {
                    throw new VallalinCancelledException("Cancelled", null);
                }

                foreach (var childResult in childResults)
                {
                    // JBOD and software type take priority over the module form factor. Children
                    // that match none of them, or have no state (skipped, locked or failed), are
                    // dropped.
                    if (childResult.State?.Device.HostType == HostTypeNames.JBOD)
                    {
                        result.State.Jbods.Add(childResult.State);
                    }
                    else if (childResult.State?.Device.HostType == HostTypeNames.Software)
                    {
                        result.State.SoftwareList.Add(childResult.State);
                    }
                    else if (childResult.State?.Model.FormFactor == FormFactor.Module)
                    {
                        result.State.Modules.Add(childResult.State);
                    }
                }
            }
        }

        /// <summary>
        /// Copies each well-known variable's data onto the first entry in its block with the same
        /// variable id. Blocks or ids that are not found are skipped, and a result without data is
        /// left alone.
        /// </summary>
        private void AddDataForCollectedVariables(CollectedHostResult result)
        {
            if (result.Data != null)
            {
                foreach (var wellKnownVariable in CollectedVariables)
                {
                    if (result.Data.Data.TryGetValue(wellKnownVariable.Var.Block.Name, out var variables))
                    {
                        var varData = variables.FirstOrDefault(x =>
                            x.Var.Id == wellKnownVariable.Var.Id);
                        if (varData != null)
                        {
                            varData.Data = wellKnownVariable.Data;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Runs inventory-scope and sensor-scope passes limited to the logging list blocks, then
        /// requests NetApp events after the last known event id. The values these calls return are
        /// discarded.
        /// </summary>
        private async Task CollectAndSaveLoggingData(DynamicCompensationSettingsModel dynamicCompensationSettings)
        {
            var wellKnownVariables = CollectedVariables.Select(x => x.Var).ToList();
            // Правильнее всего здесь вызывать CollectHost
            await _deviceModelDataCollector.CollectHost(HostInfo, _profile, dynamicCompensationSettings,
                _presenceConditionsVarData,
                () => _cancellationTokenSource.Token.IsCancellationRequested,
                wellKnownVariables: wellKnownVariables,
                variableScopeFilter: VariableScope.Inventory,
                listBlockNameToStringIndicesCache: _listBlockNameToStringIndices, 
                loggingListBlockOnly: true).ConfigureAwait(false);
            await _deviceModelDataCollector.CollectHost(HostInfo, _profile, dynamicCompensationSettings,
                _presenceConditionsVarData,
                () => _cancellationTokenSource.Token.IsCancellationRequested,
                wellKnownVariables: wellKnownVariables,
                variableScopeFilter: VariableScope.Sensor,
                listBlockNameToStringIndicesCache: _listBlockNameToStringIndices, 
                loggingListBlockOnly: true).ConfigureAwait(false);
            if (_profile.Model.EventsSource == "netapp")
            {
                await _deviceModelDataCollector.RequestEventsAsync(HostInfo, _lastEventId, false).ConfigureAwait(false);
            }
        }

        /// <summary>
        /// The collector cache is keyed by the host name in HostInfo.
        /// </summary>
        private void ClearCacheForHost() 
            => _deviceModelDataCollector.ClearCacheForHost(HostInfo.Hostname);

        /// <summary>
        /// On the first poll, creates the "netappLastEvent" attribute with value "0" and requests
        /// no events. On later polls, requests the events after the stored number, stores the last
        /// returned number, and publishes a status change for each storage-system status event that
        /// differs from the current collector status.
        /// </summary>
        private async Task ProcessEvents()
        {
            var lastEventAttribute = await _hostAttributeRepository.FindByHostAndName(_host, "netappLastEvent").ConfigureAwait(false);
            if (lastEventAttribute == null)
            {
                lastEventAttribute = new HostAttributeEntity();
                lastEventAttribute.Host = _host;
                lastEventAttribute.Name = "netappLastEvent";
                lastEventAttribute.Type = Vallalin.Common.Enums.ValueType.STRING.ToString("G");
                lastEventAttribute.Value = "0";
                await _hostAttributeRepository.Save(lastEventAttribute).ConfigureAwait(false);
            }
            else
            {
                // Int32.Parse throws FormatException on a non-numeric stored value. The exception
                // is not caught here and ends as ERROR in RunTaskForMonitoringHost.
                _lastEventId = Int32.Parse(lastEventAttribute.Value);
                var netAppEvents = await _deviceModelDataCollector.RequestEventsAsync(HostInfo, _lastEventId).ConfigureAwait(false);
                if (netAppEvents.Count > 0)
                {
                    // The last item in the returned list is taken as the newest event, so the next
                    // request starts after it.
                    lastEventAttribute.Value = netAppEvents.Last().EventNumber;
                    await _hostAttributeRepository.Save(lastEventAttribute).ConfigureAwait(false);

                    // The status is read once before the loop. Example: current ACTIVE, events
                    // [degraded, optimal] publish ACTIVE to MEDIAERROR for the first event, and
                    // nothing for the second, which is still compared against ACTIVE.
                    var hostStatus = await _hostService.GetCollectorStatus(_host).ConfigureAwait(false);
                    foreach (var netAppEvent in netAppEvents)
                    {
                        if (netAppEvent.EventType == "storageSystemStatusEvent")
                        {
                            // Any current status other than "optimal" is reported as MEDIAERROR.
                            if (netAppEvent.CurrentStatus == "optimal")
                            {
                                if (hostStatus.Status != HostStatus.ACTIVE.ToString("G"))
                                {
                                    var messages = new List<HostStatusChangedEventMessage>();
                                    var msg1 = _hostEventMessageBuilder.BuildMessageFromDeviceShortMessage();
                                    var msg2 = _hostEventMessageBuilder.BuildMessageFromDeviceFullMessage(_host.RackId?.ToString(),
                                        _host.PositionInRack?.ToString(), hostStatus.Status, HostStatus.ACTIVE.ToString("G"));
                                    var msg = new HostStatusChangedEventMessage(msg1, msg2, false,
                                        SubscriptionEvents.STATUS_NORMALIZATION);
                                    messages.Add(msg);
                                    _redisPubSubRepository.Pub(EventType.EVENT_HOST_STATUS_CHANGED,
                                        new HostStatusChangedEvent(_host.Id, Enum.Parse<HostStatus>(hostStatus.Status, true), HostStatus.ACTIVE, messages));
                                }
                            }
                            else
                            {
                                if (hostStatus.Status != HostStatus.MEDIAERROR.ToString("G"))
                                {
                                    var messages = new List<HostStatusChangedEventMessage>();
                                    var msg1 = _hostEventMessageBuilder.BuildMessageFromDeviceShortMessage();
                                    var msg2 = _hostEventMessageBuilder.BuildMessageFromDeviceFullMessage(_host.RackId?.ToString(),
                                        _host.PositionInRack?.ToString(), hostStatus.Status, HostStatus.MEDIAERROR.ToString("G"));
                                    var msg = new HostStatusChangedEventMessage(msg1, msg2, false,
                                        SubscriptionEvents.MEDIA_ERROR);
                                    messages.Add(msg);
                                    _redisPubSubRepository.Pub(EventType.EVENT_HOST_STATUS_CHANGED,
                                        new HostStatusChangedEvent(_host.Id, Enum.Parse<HostStatus>(hostStatus.Status, true), HostStatus.MEDIAERROR, messages));
                                }
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Callback for CoreService.ProcessHostStatus. It clears the cache, re-reads only the
        /// requested variables with no scope filter, and merges them into the existing data in
        /// place. A failed re-read is logged and the old values stay. The new StateInfo always
        /// reports WORKING.
        /// </summary>
        private async Task<StateInfo> ReCollectData(Dictionary<string, HashSet<VarToBeReCollected>> varsToBeReCollected, CollectedDeviceData alreadyCollectedDeviceData, DynamicCompensationSettingsModel dynamicCompensationSettings)
        {
            _log.Info($"Data re-collect for host with ID={_host.Id} because of dynamic compensation V2");
            ClearCacheForHost();
            var wellKnownVariables = CollectedVariables.Select(x => x.Var).ToList();
            var status = HostStatus.WORKING;
            CollectedDeviceData collectedDeviceData = null;
            try
            {
                collectedDeviceData = await _deviceModelDataCollector.CollectHost(HostInfo, _profile, dynamicCompensationSettings, 
                    _presenceConditionsVarData,
                    () => _cancellationTokenSource.Token.IsCancellationRequested, 
                    wellKnownVariables: wellKnownVariables,
                    listBlockNameToStringIndicesCache: _listBlockNameToStringIndices, varsToBeReCollected: varsToBeReCollected).ConfigureAwait(false);
            }
            catch (Exception e) when (e is not VallalinCancelledException)
            {
                _log.Error($"Error on data re-collection{Environment.NewLine}{e}");
            }

            if (collectedDeviceData != null)
            {
                MergeReCollectedDataToMainData(alreadyCollectedDeviceData, collectedDeviceData);
            }

            // When any re-read variable has inventory scope, the inventory is marked dirty so a
            // later poll collects it again.
            if (varsToBeReCollected.Values.Any(x => x.Any(y => y.Scope == VariableScope.Inventory)))
            {
                _inventoryService.MakeDirty(_host.Id);
            }

            var stateInfo = new StateInfo(_profile, alreadyCollectedDeviceData,
                _host.Id, _host.Guid, _host.SerialNumber, _host.IpAddress, _host.ControllerIp2,
                _inventoryService.GetInventoryDataTimestamp(_host), DateTime.UtcNow,
                status, _host.Name);
            await stateInfo.Initialize(_deviceProfileRepository).ConfigureAwait(false);
            return stateInfo;
        }

        #region Helpers

        /// <summary>
        /// Overwrites data only for entries that already exist, matched by block name, variable
        /// name, index and string index. Re-read entries that have no match are dropped.
        /// </summary>
        private static void MergeReCollectedDataToMainData(CollectedDeviceData alreadyCollectedDeviceData, CollectedDeviceData collectedDeviceData)
        {
            foreach (var kvp in collectedDeviceData.Data)
            {
                if (alreadyCollectedDeviceData.Data.TryGetValue(kvp.Key, out var variables))
                {
                    foreach (var varData in kvp.Value)
                    {
                        var variableData = variables.FirstOrDefault(x => x.Var.Name == varData.Var.Name && x.Index == varData.Index && x.StringIndex == varData.StringIndex);
                        if (variableData != null)
                        {
                            variableData.Data = varData.Data;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Example: index 7 gives the prefix followed by "_7:", and a null index gives the prefix
        /// followed by "_:".
        /// </summary>
        private static string GenerateStringIndexValue(int? index) => $"{GUID_STR}_{index}:";
        #endregion

    }
}
