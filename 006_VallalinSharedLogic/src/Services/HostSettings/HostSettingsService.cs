/*
 * Saves device settings from a host to files, applies a saved file back to the host, and lists or
 * deletes the files kept for it. A task record keyed by host id works as a per-host lock.
 * ValidateStartConditions turns an existing record into an error message, and Save and Apply write
 * the record before doing work and delete it in a finally block. Save waits for the device
 * collector and reports its outcome in the returned result. Apply checks its start conditions,
 * then runs the apply action, the monitoring pause, control-action polling and reload in a
 * background task, so its result only carries start-time errors. The constructor subscribes to
 * host removal and database restore notifications so that stored files are purged.
 */
using Autofac;
using Vallalin.Common.ApiModels.HostSettings;
using Vallalin.Common.ApiModels.User;
using Vallalin.Common.Enums;
using Vallalin.Common.Exceptions;
using Vallalin.Common.Ntp;
using Vallalin.Common.Obac;
using Vallalin.Common.Profile;
using Vallalin.Common.Services.Config;
using Vallalin.Common.Types;
using Vallalin.Common.Utils;
using Vallalin.Dal.DB.Entities;
using Vallalin.Dal.Extensions;
using Vallalin.Dal.Redis.Repositories;
using Vallalin.Dal.Repositories;
using Vallalin.Dal.Repositories.HostEvent;
using Vallalin.Dal.Repositories.HostSettingsTask;
using Vallalin.Dal.TextTemplates.HostEvents;
using Vallalin.Inventory;
using ApiValues = Vallalin.Inventory.ApiValues;
using Vallalin.Inventory.DeviceModels;
using Vallalin.Inventory.Extensions;
using Vallalin.Inventory.Parsing;
using Vallalin.SharedLogic.Permissions;
using Vallalin.SharedLogic.Polling;
using Vallalin.SharedLogic.Polling.Runners;
using Vallalin.SharedLogic.Services.DeviceSettings;
using Vallalin.SharedLogic.Services.HostNotification;
using log4net;
using NetworkFileSystem;
using Selrelio.OBAC.Core.Config;

namespace Vallalin.SharedLogic.Services.HostSettings
{
    /// <summary>
    /// Instances stay referenced by the subscription and pub/sub services that the constructor
    /// hooks into, so both handlers fire on this same instance for as long as those services hold
    /// the delegates.
    /// </summary>
    public class HostSettingsService
    {
        private readonly HostSettingsRepository _hostSettingsRepository;
        /// <summary>
        /// Holds the in-progress save or apply record whose Id is the host id; its presence is what
        /// ValidateStartConditions reports as a conflict.
        /// </summary>
        private readonly HostSettingsTaskRepository _hostSettingsTaskRepository;
        private readonly HostService _hostService;
        private readonly HostInfoFactory _hostInfoFactory;
        private readonly DeviceModelDataCollector _deviceModelDataCollector;
        private readonly DeviceSettingsStorageSettingsService _deviceSettingsStorageSettingsService;
        private readonly INetworkStorageService _networkStorageService;
        private readonly ProfileJsonDatabaseService _profileJsonDatabaseService;
        private readonly HostEventRepository _hostEventRepository;
        private readonly HostEventMessageBuilder _hostEventMessageBuilder;
        private readonly ILog _log = LogManager.GetLogger(typeof(HostSettingsService));
        private readonly HostRedisNotificationService _hostRedisNotificationService;
        private readonly CacheInvalidationInitiatorService _cacheInvalidationInitiatorService;
        private readonly ConfigService _configService;
        private readonly IObacConfiguration _obacConfiguration;

        public HostSettingsService(
            HostSettingsRepository hostSettingsRepository,
            HostSettingsTaskRepository hostSettingsTaskRepository,
            HostService hostService,
            HostInfoFactory hostInfoFactory,
            DeviceModelDataCollector deviceModelDataCollector,
            DeviceSettingsStorageSettingsService deviceSettingsStorageSettingsService,
            INetworkStorageService networkStorageService,
            ProfileJsonDatabaseService profileJsonDatabaseService,
            HostEventRepository hostEventRepository,
            HostEventMessageBuilder hostEventMessageBuilder,
            HostRedisNotificationService hostRedisNotificationService,
            HostRedisSubscriptionService hostRedisSubscriptionService,
            RedisPubSubRepository redisPubSubRepository,
            CacheInvalidationInitiatorService cacheInvalidationInitiatorService,
            ConfigService configService,
            IObacConfiguration obacConfiguration)
        {
            _hostSettingsRepository = hostSettingsRepository;
            _hostSettingsTaskRepository = hostSettingsTaskRepository;
            _hostService = hostService;
            _hostInfoFactory = hostInfoFactory;
            _deviceModelDataCollector = deviceModelDataCollector;
            _deviceSettingsStorageSettingsService = deviceSettingsStorageSettingsService;
            _networkStorageService = networkStorageService;
            _profileJsonDatabaseService = profileJsonDatabaseService;
            _hostEventRepository = hostEventRepository;
            _hostEventMessageBuilder = hostEventMessageBuilder;
            _hostRedisNotificationService = hostRedisNotificationService;
            _cacheInvalidationInitiatorService = cacheInvalidationInitiatorService;
            _configService = configService;
            _obacConfiguration = obacConfiguration;
            // On host removal the handler deletes every settings file stored for that host and its
            // profile.
            hostRedisSubscriptionService.HostActionExecuted += OnHostActionExecuted;
            // Messages on this channel are backup type names; only a database restore clears the
            // settings storage.
            redisPubSubRepository.Sub<string>(CacheInvalidationRedisChannels.BackupRestore, OnBackupRestore);
        }

        /// <summary>
        /// Resolves the host's profile first, because files are stored per host id and profile
        /// name; a missing host or profile raises a not-found exception before any listing happens.
        /// </summary>
        public async Task<IEnumerable<HostSettingsFileInfoModel>> GetAllFileInfos(int hostId)
        {
            var profile = await GetProfile(hostId).ConfigureAwait(false);

            return await _hostSettingsRepository.GetAllFileInfos(hostId, profile.Name).ConfigureAwait(false);
        }

        /// <summary>
        /// Runs synchronously from the caller's point of view: checks run before the device action,
        /// the collector writes output to a new file, and the outcome is reported in result.Error
        /// (null or empty means success) and as host events.
        /// </summary>
        public async Task<HostSettingsSaveResult> Save(int hostId, HostSettingsKind settingsKind, UserModel user)
        {
            var result = new HostSettingsSaveResult();
            // The command string is the action name used both as the task record's Action and as
            // the key for finding the action in the host's profile.
            var command = settingsKind.ToSaveCommand();

            // A conflict returns early, before any task record is written, so there is nothing to
            // clean up on this path.
            result.Error = await ValidateStartConditions(hostId, command).ConfigureAwait(false);
            
            if (!string.IsNullOrEmpty(result.Error))
                return result;

            // From here on every exit, including the not-found, permission and bad-request
            // exceptions below, passes through the finally block that removes the task record.
            try
            {
                await _hostSettingsTaskRepository.Save(new HostSettingsTaskEntity()
                {
                    Id = hostId,
                    Action = command
                }).ConfigureAwait(false);

                var host = await _hostService.GetHostById(hostId).ConfigureAwait(false);

                if (host is null)
                    throw new VallalinNotFoundException($"Host with id {hostId} not found");

                if (!await _obacConfiguration.HasPermissionOnHost(user.Id, host, _hostService, ObacPermissions.PermissionDeviceAdmin).ConfigureAwait(false))
                    throw new VallalinPermissionException("Permission denied on host");

                // The collector status text is parsed case-insensitively into HostStatus; a text
                // that matches no member makes Enum.Parse throw, and the exception propagates
                // after the finally block runs.
                var hostStatus = Enum.Parse<HostStatus>((await _hostService.GetCollectorStatus(host).ConfigureAwait(false)).Status, true);

                // Offline and unavailable hosts are rejected with an exception rather than a soft
                // error in the result.
                if (hostStatus == HostStatus.Offline || hostStatus == HostStatus.Unavailable)
                    throw new VallalinBadRequestException($"Not possible to save settings for host with status '{hostStatus}'");

                var profile = await _profileJsonDatabaseService.TryFindProfile(host.Model.Id, host.ProfileId, true).ConfigureAwait(false);

                if (profile is null)
                    throw new VallalinNotFoundException($"Profile for host with model id '{host.Model.Id}' and profile id '{host.ProfileId}' not found");

                // GetSupportedAction returns null when the profile does not offer this command,
                // which becomes a not-found exception.
                var action = profile.GetSupportedAction(command);
                
                if (action is null)
                    throw new VallalinNotFoundException($"Action {command} not found in profile for host with id {host.Id}");

                // Low free space is a soft failure: the user-facing message embeds the configured
                // percentage threshold and the method returns normally, without an event.
                if (!await IsStorageSpaceEnough().ConfigureAwait(false))
                {
                    result.Error = $"Осталось менее {DiskSpaceConfig.DiskSpaceAnalyticPercent}% свободного места в хранилище";

                    return result;
                }

                // Builds the runner input from the host entity and the configured IPMI tool path;
                // CustomData is replaced wholesale, so anything Create put there is dropped.
                var hostInfo = _hostInfoFactory.Create(host, _configService.IpmiToolPath);

                hostInfo.CustomData = new Dictionary<string, object>()
                {
                    { "profile", profile.Name },
                };

                // The action's JSON "parameters" node is forwarded to the runner only when
                // present, so actions without parameters get just the profile name.
                if (action.Json["parameters"] != null)
                {
                    hostInfo.CustomData.Add("parameters", action.Json["parameters"]);
                }

                // Copies the host attribute named by the Redfish runner's base address attribute
                // into CustomData; Attributes may be null and the key is only added for a
                // non-empty value.
                var redfishBaseUrl = hostInfo.Attributes?.FirstOrDefault(attr => attr.Name == RedfishRunner.BaseAddressAttributeName)
                    ?.Value;

                if (!string.IsNullOrEmpty(redfishBaseUrl))
                {
                    hostInfo.CustomData.Add("redfishApiBaseUrl", redfishBaseUrl);
                }

                // The repository chooses the full output path the collector writes into; the same
                // path is deleted on either failure branch below, so a failed save leaves no file
                // behind.
                var pathToStoreResult = await _hostSettingsRepository
                    .CreateNewFileName(hostInfo, command).ConfigureAwait(false);

                // ToString("G") gives the enum member name, which is uppercased for messages; a
                // member named Bios would appear as BIOS.
                var hostSettingsStartSaveFullMessage = _hostEventMessageBuilder.BuildHostSettingsStartSaveFullMessage(settingsKind.ToString("G").ToUpperInvariant());
                await CreateHostEvent(host, _hostEventMessageBuilder.BuildHostSettingsStartSaveShortMessage(settingsKind.ToString("G").ToUpperInvariant()), hostSettingsStartSaveFullMessage).ConfigureAwait(false);
                
                _log.Info($"{hostId}: {hostSettingsStartSaveFullMessage}");

                // The returned object's string form is the only outcome signal: empty means an
                // unexpected failure, a "#ERROR#: " prefix carries a device-side error text, and
                // anything else is success.
                var actionResult = await _deviceModelDataCollector
                    .RunAction(hostInfo, action, pathToStoreResult).ConfigureAwait(false);

                // A null result and an empty string are treated alike. File.Delete does not throw
                // when the file was never created.
                if (string.IsNullOrEmpty(actionResult?.ToString()))
                {
                    File.Delete(pathToStoreResult);
                    
                    result.Error = "Ошибка в процессе сохранения настроек";

                    var hostSettingsSaveErrorFullMessage = _hostEventMessageBuilder.BuildHostSettingsSaveErrorFullMessage(settingsKind.ToString("G").ToUpperInvariant(), "Unexpected error");
                    await CreateHostEvent(host, _hostEventMessageBuilder.BuildHostSettingsSaveErrorShortMessage(settingsKind.ToString("G").ToUpperInvariant(), "Unexpected error"), hostSettingsSaveErrorFullMessage).ConfigureAwait(false);
                }
                else
                {
                    var strResult = actionResult.ToString();

                    // The error text after the prefix becomes result.Error and the reason in the
                    // host event; for example "#ERROR#: timeout" yields "timeout". Replace strips
                    // every occurrence of the marker, not only the leading one.
                    if (strResult.StartsWith("#ERROR#: "))
                    {
                        File.Delete(pathToStoreResult);

                        result.Error = strResult.Replace("#ERROR#: ", string.Empty);

                        var hostSettingsSaveErrorFullMessage = _hostEventMessageBuilder.BuildHostSettingsSaveErrorFullMessage(settingsKind.ToString("G").ToUpperInvariant(), result.Error);
                        await CreateHostEvent(host, _hostEventMessageBuilder.BuildHostSettingsSaveErrorShortMessage(settingsKind.ToString("G").ToUpperInvariant(), result.Error), hostSettingsSaveErrorFullMessage).ConfigureAwait(false);
                    }
                    else
                    {
                        // Only the file name, not the full path, goes into the saved event
                        // messages.
                        var fileName = Path.GetFileName(pathToStoreResult);

                        // Storage settings are read again here, separately from
                        // IsStorageSpaceEnough, to choose between the remote and local wording of
                        // the saved messages.
                        var settingsStorageSettings = await _deviceSettingsStorageSettingsService.GetSettings().ConfigureAwait(false);

                        string settingsSavedShortMessage;
                        string settingsSavedSaveFullMessage;

                        if (settingsStorageSettings.UseRemoteStorage)
                        {
                            settingsSavedShortMessage = _hostEventMessageBuilder.BuildHostSettingsSavedInRemoteStorageShortMessage(settingsKind.ToString("G").ToUpperInvariant(), fileName);
                            settingsSavedSaveFullMessage = _hostEventMessageBuilder.BuildHostSettingsSavedInRemoteStorageFullMessage(settingsKind.ToString("G").ToUpperInvariant(), fileName);
                        }
                        else
                        {
                            settingsSavedShortMessage = _hostEventMessageBuilder.BuildHostSettingsSavedInLocalStorageShortMessage(settingsKind.ToString("G").ToUpperInvariant(), fileName);
                            settingsSavedSaveFullMessage = _hostEventMessageBuilder.BuildHostSettingsSavedInLocalStorageFullMessage(settingsKind.ToString("G").ToUpperInvariant(), fileName);
                        }

                        await CreateHostEvent(host, settingsSavedShortMessage, settingsSavedSaveFullMessage).ConfigureAwait(false);

                        _log.Info($"{hostId}: {settingsSavedSaveFullMessage}");
                    }
                }
            }
            finally
            {
                // Runs on every path out of the try block, success or exception, so the host is
                // free for the next save or apply.
                await _hostSettingsTaskRepository.Delete(hostId).ConfigureAwait(false);
            }

            return result;
        }

        /// <summary>
        /// Unlike Save, host, permission, profile and action are checked before the conflict check
        /// and before any task record exists, so those exceptions need no cleanup. The returned
        /// result only reflects problems found before the background work starts.
        /// </summary>
        public async Task<HostSettingsApplyResult> Apply(int hostId, HostSettingsFileInfoModel hostSettingsFileInfoModel, UserModel user)
        {
            var result = new HostSettingsApplyResult();
            // The file's HostSettings kind maps to the apply action name used for the profile
            // lookup and the task record.
            var command = hostSettingsFileInfoModel.HostSettings.ToApplyCommand();
            var host = await _hostService.GetHostById(hostId).ConfigureAwait(false);

            if (host is null)
                throw new VallalinNotFoundException($"Host with id {hostId} not found");

            if (!await _obacConfiguration.HasPermissionOnHost(user.Id, host, _hostService, ObacPermissions.PermissionDeviceAdmin).ConfigureAwait(false))
                throw new VallalinPermissionException("Permission denied on host");

            var profile = await _profileJsonDatabaseService.TryFindProfile(host.Model.Id, host.ProfileId, true).ConfigureAwait(false);

            if (profile is null)
                throw new VallalinNotFoundException($"Profile for host with model id '{host.Model.Id}' and profile id '{host.ProfileId}' not found");

            var action = profile.GetSupportedAction(command);

            if (action is null)
                throw new VallalinNotFoundException($"Action {command} not found in profile for host with id {host.Id}");

            result.Error = await ValidateStartConditions(hostId, command).ConfigureAwait(false);

            if (!string.IsNullOrEmpty(result.Error))
                return result;

            var hostStatus = Enum.Parse<HostStatus>((await _hostService.GetCollectorStatus(host).ConfigureAwait(false)).Status, true);

            // Applying is only allowed while the collector reports the Settings status; any other
            // status is a soft error and no task record is written.
            if (hostStatus != HostStatus.Settings)
            {
                result.Error = $"Устройство не в статусе {HostStatus.Settings}";

                return result;
            }

            // The record is written before the background task starts, and only that task's
            // finally block removes it, so the host stays locked for the whole background run.
            await _hostSettingsTaskRepository.Save(new HostSettingsTaskEntity()
            {
                Id = hostId,
                Action = command
            }).ConfigureAwait(false);

            // Fire-and-forget: the returned task is discarded, so an exception inside is logged
            // and recorded as a host event here. The finally block still frees the host for new
            // tasks.
            _ = Task.Run(async () =>
                {
                    // Steps run in a fixed order: start event, monitoring pause, file lookup,
                    // apply action, verification polling, reload, success event. Each failing step
                    // writes an error event and returns early, so at most one outcome event
                    // follows the start event.
                    try
                    {
                        var hostSettingsStartApplyFullMessage =
                            _hostEventMessageBuilder.BuildHostSettingsStartApplyFullMessage(
                                hostSettingsFileInfoModel.HostSettings.ToString("G").ToUpperInvariant(),
                                hostSettingsFileInfoModel.Name);
                        await CreateHostEvent(host,
                                _hostEventMessageBuilder.BuildHostSettingsStartApplyShortMessage(
                                    hostSettingsFileInfoModel.HostSettings.ToString("G").ToUpperInvariant(),
                                    hostSettingsFileInfoModel.Name),
                                hostSettingsStartApplyFullMessage)
                            .ConfigureAwait(false);

                        _log.Info(
                            $"{hostId}: {hostSettingsStartApplyFullMessage}");

                        // Monitoring is paused before the device is touched, so the apply and
                        // reload are not picked up as faults; actions without an interval skip
                        // this.
                        await ProcessDoNotMonitor(action, host).ConfigureAwait(false);

                        // The stored file's path is handed to the runner through CustomData under
                        // "settingsFilePath". RunAction gets a null output path because applying
                        // produces no file.
                        var hostSettingsFilePath = await _hostSettingsRepository
                            .GetHostSettingsFilePath(hostId, profile.Name, command, hostSettingsFileInfoModel).ConfigureAwait(false);
                        var hostInfo = _hostInfoFactory.Create(host, _configService.IpmiToolPath);

                        hostInfo.CustomData = new Dictionary<string, object>()
                        {
                            { "settingsFilePath", hostSettingsFilePath },
                        };

                        var redfishBaseUrl = hostInfo.Attributes?.FirstOrDefault(attr =>
                                attr.Name == RedfishRunner.BaseAddressAttributeName)
                            ?.Value;

                        if (!string.IsNullOrEmpty(redfishBaseUrl))
                        {
                            hostInfo.CustomData.Add("redfishApiBaseUrl", redfishBaseUrl);
                        }

                        _log.Info(
                            $"{hostId}: запущена команда применения настроек {hostSettingsFileInfoModel.HostSettings.ToString("G").ToUpperInvariant()} по адресу {host.IpAddress}");

                        var actionResult =
                            await _deviceModelDataCollector.RunAction(hostInfo, action, null).ConfigureAwait(false);

                        // Success requires the result text to equal "OK" ignoring case; a null
                        // result or any other text is a failure, and the log line strips the
                        // "#ERROR#: " marker from the text.
                        if (!string.Equals(actionResult?.ToString(), "OK", StringComparison.InvariantCultureIgnoreCase))
                        {
                            _log.Info(
                                $"{hostId}: Команда применения настроек {hostSettingsFileInfoModel.HostSettings.ToString("G").ToUpperInvariant()} завершена с ошибкой: {actionResult?.ToString()?.Replace("#ERROR#: ", string.Empty)}");

                            var hostSettingsApplyErrorFullMessage =
                                _hostEventMessageBuilder.BuildHostSettingsApplyErrorFullMessage(
                                    hostSettingsFileInfoModel.HostSettings.ToString("G").ToUpperInvariant());
                            await CreateHostEvent(host,
                                    _hostEventMessageBuilder.BuildHostSettingsApplyErrorShortMessage(
                                        hostSettingsFileInfoModel.HostSettings.ToString("G").ToUpperInvariant()),
                                    hostSettingsApplyErrorFullMessage)
                                .ConfigureAwait(false);

                            _log.Info(
                                $"{hostId}: {hostSettingsApplyErrorFullMessage}");

                            return;
                        }

                        _log.Info(
                            $"{hostId}: Команда применения настроек {hostSettingsFileInfoModel.HostSettings.ToString("G").ToUpperInvariant()} успешно выполнена");

                        // Polls the action's control action until it reports success or its time
                        // budget runs out; actions without a control action pass immediately.
                        if (!await ProcessControlAction(action, hostInfo).ConfigureAwait(false))
                        {
                            _log.Info(
                                $"{hostId}: Проверка успешности применения настроек {hostSettingsFileInfoModel.HostSettings.ToString("G").ToUpperInvariant()} завершилась с ошибкой");

                            var hostSettingsApplyErrorFullMessage =
                                _hostEventMessageBuilder.BuildHostSettingsApplyErrorFullMessage(
                                    hostSettingsFileInfoModel.HostSettings.ToString("G").ToUpperInvariant());
                            await CreateHostEvent(host,
                                    _hostEventMessageBuilder.BuildHostSettingsApplyErrorShortMessage(
                                        hostSettingsFileInfoModel.HostSettings.ToString("G").ToUpperInvariant()),
                                    hostSettingsApplyErrorFullMessage)
                                .ConfigureAwait(false);

                            _log.Info(
                                $"{hostId}: {hostSettingsApplyErrorFullMessage}");

                            return;
                        }

                        // The action is parsed again only to decide whether a verification really
                        // ran, so the success line is not logged when there was nothing to check.
                        if (ScheduledTaskActionInfo.Parse(action).ControlAction is not null)
                        {
                            _log.Info(
                                $"{hostId}: Проверка успешности применения настроек {hostSettingsFileInfoModel.HostSettings.ToString("G").ToUpperInvariant()} выполнена успешно");
                        }

                        // Reboots the device when the profile has a Reload action and waits for
                        // the reload's own control action; profiles without Reload pass.
                        if (!await ProcessReload(profile, hostInfo).ConfigureAwait(false))
                        {
                            var hostSettingsApplyErrorFullMessage =
                                _hostEventMessageBuilder.BuildHostSettingsApplyErrorFullMessage(
                                    hostSettingsFileInfoModel.HostSettings.ToString("G").ToUpperInvariant());
                            await CreateHostEvent(host,
                                    _hostEventMessageBuilder.BuildHostSettingsApplyErrorShortMessage(
                                        hostSettingsFileInfoModel.HostSettings.ToString("G").ToUpperInvariant()),
                                    hostSettingsApplyErrorFullMessage)
                                .ConfigureAwait(false);

                            _log.Info(
                                $"{hostId}: {hostSettingsApplyErrorFullMessage}");

                            return;
                        }

                        // Reached only after apply, verification and reload all succeeded.
                        var hostSettingsApplyOkFullMessage =
                            _hostEventMessageBuilder.BuildHostSettingsApplyOkFullMessage(
                                hostSettingsFileInfoModel.HostSettings.ToString("G").ToUpperInvariant());
                        await CreateHostEvent(host,
                                _hostEventMessageBuilder.BuildHostSettingsApplyOkShortMessage(
                                    hostSettingsFileInfoModel.HostSettings.ToString("G").ToUpperInvariant()),
                                hostSettingsApplyOkFullMessage)
                            .ConfigureAwait(false);

                        _log.Info(
                            $"{hostId}: {hostSettingsApplyOkFullMessage}");
                    }
                    catch (Exception ex)
                    {
                        // Any exception from the steps above, including file path lookup, time
                        // lookup or the collector, ends here with a log entry and an error event.
                        // The start event may already have been written by then.
                        _log.Error($"{hostId}: Failed to apply host settings", ex);

                        var hostSettingsApplyErrorFullMessage =
                            _hostEventMessageBuilder.BuildHostSettingsApplyErrorFullMessage(
                                hostSettingsFileInfoModel.HostSettings.ToString("G").ToUpperInvariant());
                        await CreateHostEvent(host,
                                _hostEventMessageBuilder.BuildHostSettingsApplyErrorShortMessage(
                                    hostSettingsFileInfoModel.HostSettings.ToString("G").ToUpperInvariant()),
                                hostSettingsApplyErrorFullMessage)
                            .ConfigureAwait(false);
                    }
                    finally
                    {
                        // Always releases the per-host lock. This is the only place the record
                        // written before Task.Run is deleted.
                        await _hostSettingsTaskRepository.Delete(hostId).ConfigureAwait(false);
                    }
                }
            );

            return result;
        }

        /// <summary>
        /// Resolves the profile like GetAllFileInfos, since files are addressed by host id and
        /// profile name, then lets the repository remove the listed files.
        /// </summary>
        public async Task Delete(int hostId, IEnumerable<HostSettingsFileInfoModel> hostSettingsFileInfoModels)
        {
            var profile = await GetProfile(hostId).ConfigureAwait(false);

            await _hostSettingsRepository.Delete(hostId, profile.Name, hostSettingsFileInfoModels).ConfigureAwait(false);
        }

        /// <summary>
        /// Returns null when no task record exists for the host. Otherwise it returns "error:
        /// reason", where error names the requested command and reason names the running one.
        /// </summary>
        private async Task<string> ValidateStartConditions(int hostId, string command)
        {
            string result = null;
            var task = await _hostSettingsTaskRepository.Get(hostId);

            if (task is not null)
            {
                // A command outside the four known save and apply actions leaves error empty,
                // which gives a message that starts with ": ".
                var error = string.Empty;
                if (command == ApiValues.Actions.SaveBiosSettings)
                {
                    error = "Невозможно сохранить настройки BIOS";
                }
                else if (command == ApiValues.Actions.SaveBmcSettings)
                {
                    error = "Невозможно сохранить настройки BMC";
                }
                else if (command == ApiValues.Actions.ApplyBiosSettings)
                {
                    error = "Невозможно применить настройки BIOS";
                }
                else if (command == ApiValues.Actions.ApplyBmcSettings)
                {
                    error = "Невозможно применить настройки BMC";
                }

                var reason = string.Empty;

                if (task.Action == ApiValues.Actions.SaveBiosSettings)
                {
                    reason = "команда сохранения настроек BIOS уже запущена";
                }
                else if (task.Action == ApiValues.Actions.SaveBmcSettings)
                {
                    reason = "команда сохранения настроек BMC уже запущена";
                }
                else if (task.Action == ApiValues.Actions.ApplyBiosSettings)
                {
                    reason = "команда применения настроек BIOS уже запущена";
                }
                else if (task.Action == ApiValues.Actions.ApplyBmcSettings)
                {
                    reason = "команда применения настроек BMC уже запущена";
                }

                // For example, requesting the BMC save while the BIOS apply record exists gives
                // the BMC-save error text, a colon, and the BIOS-apply running text.
                result = $"{error}: {reason}";
            }

            return result;
        }

        /// <summary>
        /// Only acts when the action declares a no-monitor interval. It stores the duration and a
        /// start time on the host entity and persists them.
        /// </summary>
        private async Task ProcessDoNotMonitor(ActionInfo action, HostEntity host)
        {
            if (action.DoNotMonitorIntervalMins.HasValue)
            {
                host.DoNotMonitorDurationMins = action.DoNotMonitorIntervalMins;
                // Network time is preferred; when the lookup returns null, the local UTC clock is
                // used instead.
                host.DoNotMonitorStart = await Ntp.GetNetworkTime("pool.ntp.org").ConfigureAwait(false) ?? DateTime.UtcNow;

                await _hostService.Save(host).ConfigureAwait(false);

                // After saving, caches are told about host maintenance and subscribers are told
                // the host changed, so the pause takes effect beyond this process.
                _cacheInvalidationInitiatorService.NotifyHostMaintenance();
                _hostRedisNotificationService.NotifyHostUpdated(host.Id);

                // The logged end time is start plus the interval; for example, a start of 10:00:00
                // with 30 minutes logs 10:30:00.
                _log.Info(
                    $"{host.Id}: На время применения настроек приостановлен мониторинг устройства до {host.DoNotMonitorStart.Value.AddMinutes(host.DoNotMonitorDurationMins.Value):dd.MM.yyyy HH:mm:ss}");
            }
        }

        /// <summary>
        /// Returns true when the parsed action has no control action. Otherwise it reruns the
        /// control action until it succeeds or the deadline passes, sleeping a fixed interval
        /// between tries.
        /// </summary>
        private async Task<bool> ProcessControlAction(ActionInfo action, HostInfo hostInfo)
        {
            var result = false;
            var scheduledTaskActionInfo = ScheduledTaskActionInfo.Parse(action);

            if (scheduledTaskActionInfo.ControlAction is not null)
            {
                var now = await Ntp.GetNetworkTime("pool.ntp.org").ConfigureAwait(false) ?? DateTime.UtcNow;
                // The minutes values take precedence over the seconds values, both for the total
                // budget and for the retry interval.
                var validateMaxTimeSpan = scheduledTaskActionInfo.ValidateMaxTimeMins.HasValue
                    ? TimeSpan.FromMinutes(scheduledTaskActionInfo.ValidateMaxTimeMins.Value)
                    : TimeSpan.FromSeconds(scheduledTaskActionInfo.ValidateMaxTimeSecs.Value);
                var validateInterval = scheduledTaskActionInfo.ValidateIntervalMins.HasValue
                    ? TimeSpan.FromMinutes(scheduledTaskActionInfo.ValidateIntervalMins.Value)
                    : TimeSpan.FromSeconds(scheduledTaskActionInfo.ValidateIntervalSecs.Value);
                // The deadline is fixed once from the first time reading; retries only re-read the
                // clock.
                var waitTill = now + validateMaxTimeSpan;

                _log.Debug(
                    $"Prepare to run control action {scheduledTaskActionInfo.ControlAction.Name}  at {now} till {waitTill}, validateMaxTimeSpan is {validateMaxTimeSpan}");

                // When the budget is zero the loop never runs and the result is false with no
                // attempt. With a 5-minute budget and a 30-second interval, tries start about
                // every 30 seconds (plus each run's own duration) until one succeeds or a reading
                // reaches the deadline.
                while (!result && now < waitTill)
                {
                    _log.Debug($"Run control action {scheduledTaskActionInfo.ControlAction.Name}  at {now}");

                    result = await _deviceModelDataCollector.RunControlAction(hostInfo, scheduledTaskActionInfo.ControlAction).ConfigureAwait(false);

                    _log.Debug($"Control action result is {result}");

                    if (!result)
                    {
                        // The delay only follows a failed try, so a success returns without
                        // waiting.
                        await Task.Delay(validateInterval).ConfigureAwait(false);
                        
                        // The clock is re-read after the delay, falling back to local UTC when
                        // network time is unavailable, and this reading is compared against the
                        // deadline.
                        now = await Ntp.GetNetworkTime("pool.ntp.org").ConfigureAwait(false) ?? DateTime.UtcNow;

                        _log.Debug($"Next try at {now}");
                    }
                }
            }
            else
            {
                result = true;
            }

            return result;
        }

        /// <summary>
        /// Returns true when the profile has no Reload action. Otherwise success needs both the
        /// reload run and its control-action polling to succeed.
        /// </summary>
        private async Task<bool> ProcessReload(ProfileInfo profile, HostInfo hostInfo)
        {
            var reloadAction = profile.GetSupportedAction(ApiValues.Actions.Reload);
            var result = true;

            if (reloadAction is not null)
            {
                _log.Info($"{hostInfo.HostId}: Запущена перезагрузка устройства");
                // This RunAction overload takes the profile and the action name and returns a
                // bool, unlike the overload used for save and apply.
                result = await _deviceModelDataCollector.RunAction(hostInfo, profile, reloadAction.Name, null)
                    .ConfigureAwait(false);

                if (result)
                {
                    // Polling uses the Reload action's own control action and timing settings, not
                    // those of the apply action.
                    result = await ProcessControlAction(reloadAction, hostInfo).ConfigureAwait(false);
                }

                _log.Info(
                    result
                        ? $"{hostInfo.HostId}: Проверка перезагрузки устройства выполнена успешно"
                        : $"{hostInfo.HostId}: Проверка перезагрузки устройства завершена с ошибкой");
            }

            return result;
        }

        /// <summary>
        /// Compares the free share of storage, as a percentage of total, against the configured
        /// threshold. Equality counts as not enough.
        /// </summary>
        private async Task<bool> IsStorageSpaceEnough()
        {
            var settings = await _deviceSettingsStorageSettingsService.GetSettings().ConfigureAwait(false);
            var enoughSpace = false;

            if (settings.UseRemoteStorage)
            {
                // With remote storage the free share is computed from the network storage's total
                // and used volumes.
                var storageInfo = await _networkStorageService.GetStorageInfoAsync(CancellationToken.None).ConfigureAwait(false);

                enoughSpace = (storageInfo.TotalVolume - storageInfo.UsedVolume) / storageInfo.TotalVolume * 100 > (decimal)DiskSpaceConfig.DiskSpaceAnalyticPercent;
            }
            else
            {
                // With local storage the free share comes from the totals across local disks.
                var totalSpace = Disk.GetTotalDisksSpaceGb();
                var totalFreeSpace = Disk.GetAvailableFreeDisksSpaceGb();

                enoughSpace = (totalFreeSpace / totalSpace * 100) > DiskSpaceConfig.DiskSpaceAnalyticPercent;
            }

            return enoughSpace;
        }

        /// <summary>
        /// Throws not-found for a missing host or a missing profile, so callers always receive a
        /// profile.
        /// </summary>
        private async Task<ProfileInfo> GetProfile(int hostId)
        {
            var host = await _hostService.GetHostById(hostId).ConfigureAwait(false);

            if (host is null)
                throw new VallalinNotFoundException($"Host with id {hostId} not found");

            var profile = await _profileJsonDatabaseService.TryFindProfile(host.Model.Id, host.ProfileId, true).ConfigureAwait(false);

            if (profile is null)
                throw new VallalinNotFoundException($"Profile for host with model id '{host.Model.Id}' and profile id '{host.ProfileId}' not found");

            return profile;
        }
        
        /// <summary>
        /// Returns the repository's task without awaiting it; each caller awaits it, so events are
        /// written in order.
        /// </summary>
        private Task<HostEventEntity> CreateHostEvent(HostEntity host, string shortMessage, string fullMessage)
        {
            var entity = new HostEventEntity
            {
                Host = host,
                CreateDate = DateTime.UtcNow,
                HostDate = host.GetDeviceTime(DateTime.Now),
                Sensor = shortMessage,
                Message = fullMessage
            };

            return _hostEventRepository.Create(entity);
        }

        /// <summary>
        /// Only host removal is handled. The host and its profile must still be retrievable at that
        /// point; otherwise no files are deleted.
        /// </summary>
        private async Task OnHostActionExecuted(HostActionEventArgs arg)
        {
            if (arg.Action == HostAction.Removed)
            {
                var host = await _hostService.GetHostById(arg.HostId).ConfigureAwait(false);

                if (host is not null)
                {
                    var profile = await _profileJsonDatabaseService.TryFindProfile(host.Model.Id, host.ProfileId, true).ConfigureAwait(false);

                    if (profile is not null)
                    {
                        await _hostSettingsRepository.Delete(arg.HostId, profile.Name).ConfigureAwait(false);
                    }
                }
            }
        }
        
        /// <summary>
        /// The handler is async void, so an exception would not reach the publisher; the catch
        /// keeps a failed clear from escaping as an unobserved error.
        /// </summary>
        private async void OnBackupRestore(string? obj)
        {
            // The message is parsed case-insensitively as a BackupType name; null, unknown or
            // non-database values are ignored.
            if (obj is not null && Enum.TryParse(typeof(BackupType), obj, true, out var enumValue) && enumValue is BackupType.Database)
            {
                try
                {
                    // Clears every stored settings file, not just one host's, after a database
                    // restore.
                    await _hostSettingsRepository.Clear();
                }
                catch (Exception ex)
                {
                    _log.Error("Failed to clear stored host settings after database restore", ex);
                }
            }
        }
    }
}
