/*
 * Runs device commands (power on or off, reload, identify light) on hosts and reads a host's
 * identify LED state, checking the user's OBAC permission on each host first. Every command finds
 * the host's device profile and takes the matching supported action from it. It builds a host info
 * with the configured IPMI tool path and hands both to the device model data collector. The batch
 * commands validate all hosts before touching any, then run host by host and collect failures in a
 * dictionary keyed by host id instead of throwing. After a successful command an audit line goes
 * to the Vallalin logger, and power and reload commands also send a Redis notification that
 * triggers a fresh collection.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Vallalin.Common.ApiModels;
using Vallalin.Common.Enums;
using Vallalin.Common.Exceptions;
using Vallalin.Common.Logging;
using Vallalin.Common.Logging.Loggers;
using Vallalin.Dal.DB.Entities;
using Vallalin.Dal.Redis.Repositories;
using Vallalin.Dal.Repositories.HostSettingsTask;
using Vallalin.Inventory;
using ApiValues = Vallalin.Inventory.ApiValues;
using Vallalin.Inventory.DeviceModels;
using Vallalin.Inventory.Parsing;
using Vallalin.SharedLogic.Dumpers;
using Vallalin.SharedLogic.Permissions;
using Vallalin.SharedLogic.Polling;
using Vallalin.SharedLogic.Services.HostNotification;
using log4net;
using Selrelio.OBAC.Core.Config;
using Vallalin.Common.Obac;

namespace Vallalin.SharedLogic.Services
{
    public class HostCommandService
    {
        private readonly HostService _hostService;
        private readonly DeviceModelDataCollector _deviceModelDataCollector;
        private readonly ProfileJsonDatabaseService _profileJsonDatabaseService;
        private readonly HostInfoFactory _hostInfoFactory;
        private readonly HostRedisNotificationService _hostRedisNotificationService;
        private readonly ILog _log = LogManager.GetLogger(typeof(HostCommandService));
        private readonly HostStatusRepository _hostStatusRepository;
        private readonly StateJsonRedisRepository _stateJsonRedisRepository;
        private readonly Common.Services.Config.ConfigService _configService;
        private readonly HostSettingsTaskRepository _hostSettingsTaskRepository;
        private readonly IObacConfiguration _obacConfiguration;
        private readonly IVallalinLogger _vallalinLogger;

        public HostCommandService(
            HostService hostService,
            DeviceModelDataCollector deviceModelDataCollector,
            ProfileJsonDatabaseService profileJsonDatabaseService,
            HostInfoFactory hostInfoFactory,
            HostRedisNotificationService hostRedisNotificationService,
            HostStatusRepository hostStatusRepository,
            StateJsonRedisRepository stateJsonRedisRepository,
            Common.Services.Config.ConfigService configService,
            HostSettingsTaskRepository hostSettingsTaskRepository,
            IObacConfiguration obacConfiguration,
            IVallalinLogger vallalinLogger)
        {
            _hostService = hostService;
            _deviceModelDataCollector = deviceModelDataCollector;
            _profileJsonDatabaseService = profileJsonDatabaseService;
            _obacConfiguration = obacConfiguration;
            _vallalinLogger = vallalinLogger;
            _hostInfoFactory = hostInfoFactory;
            _hostRedisNotificationService = hostRedisNotificationService;
            _hostStatusRepository = hostStatusRepository;
            _stateJsonRedisRepository = stateJsonRedisRepository;
            _configService = configService;
            _hostSettingsTaskRepository = hostSettingsTaskRepository;
        }

        /// <summary>
        /// Applies the power command to every host in hostIds and returns failed host ids mapped to
        /// a user-facing message, so an empty dictionary means every host succeeded. Not-found,
        /// permission and settings-in-progress errors are thrown from the first loop, so if any of
        /// them occurs no host is switched.
        /// </summary>
        public async Task<Dictionary<int, string>> SetPower(PowerCommand powerCommand, ISet<int> hostIds, Common.ApiModels.User.UserModel user)
        {
            var results = new Dictionary<int, string>();
            var hosts = await _hostService.GetHosts(hostIds).ConfigureAwait(false);
            // A single id without a host aborts the whole batch: for example, 3 ids with only 2
            // hosts found gives 2 != 3 and a not-found exception.
            if (hosts.Count != hostIds.Count)
                throw new VallalinNotFoundException("host not found");
            
            _log.Debug("HostIds for poweroff: " + String.Join(',', hostIds));
            foreach (var host in hosts)
            {
                if (!await _obacConfiguration.HasPermissionOnHost(user.Id, host, _hostService, ObacPermissions.PermissionDeviceAdmin).ConfigureAwait(false))
                {
                    throw new VallalinPermissionException("Permission denied on host");
                }

                // Power off is refused while the host's settings task is saving BIOS or BMC
                // settings. Power on is not checked against the task.
                if (powerCommand == PowerCommand.Off)
                {
                    var settings = await _hostSettingsTaskRepository.Get(host.Id).ConfigureAwait(false);
                    if (settings != null &&
                        (settings.Action.Equals(ApiValues.Actions.SaveBiosSettings, StringComparison.InvariantCultureIgnoreCase) ||
                         settings.Action.Equals(ApiValues.Actions.SaveBmcSettings, StringComparison.InvariantCultureIgnoreCase)))
                    {
                        throw new Common.Exceptions.VallalinBadRequestException("Not possible to do power off while settings are being saved");
                    }
                }
            }

            // Any command other than On maps to the power-off action.
            var actionType = powerCommand == PowerCommand.On ? ApiValues.Actions.PowerOn : ApiValues.Actions.PowerOff;
            foreach (var host in hosts)
            {
                // From here on every error, including a missing profile or action, is caught per
                // host, so the remaining hosts are still processed.
                try
                {
                        var profile = await _profileJsonDatabaseService.TryFindProfile(host.Model.Id, host.ProfileId, true).ConfigureAwait(false);
                        if (profile == null)
                            throw new VallalinNotFoundException($"Profile for host with id {host.Id} not found");

                        var action = profile.GetSupportedAction(actionType);
                        if (action == null)
                            throw new VallalinNotFoundException($"Action {actionType} not found in profile for host with id {host.Id}");

                        var hostInfo = _hostInfoFactory.Create(host, _configService.IpmiToolPath);
                        await _deviceModelDataCollector.RunAction(hostInfo, action, null).ConfigureAwait(false);

                        LogModel logModel = powerCommand == PowerCommand.On ? new LogModel(LogName.PowerOnCommand, user.Username, user.Id, $"Включение питания для {HostDumper.DumpFullName(host)}") : new LogModel(LogName.PowerOffCommand, user.Username, user.Id, $"Выключение питания для {HostDumper.DumpFullName(host)}");
                        await _vallalinLogger.LogAsync(logModel.ToLogString()).ConfigureAwait(false);

                        // After power off only the forced notification is sent. After power on the
                        // cached state JSON and host status are deleted from Redis before the
                        // normal notification.
                        if (powerCommand == PowerCommand.Off)
                        {
                            _log.Info($"Force collect (with cancellation) for host id={host.Id}");
                            _hostRedisNotificationService.NotifyHostUpdatedForce(host.Id);
                        }
                        else if (powerCommand == PowerCommand.On)
                        {
                            await _stateJsonRedisRepository.Remove(host.Id).ConfigureAwait(false);
                            await _hostStatusRepository.Remove(host.Id).ConfigureAwait(false);
                            _log.Info($"Force collect for host id={host.Id}");
                            _hostRedisNotificationService.NotifyHostUpdated(host.Id);
                        }
                } catch (Exception e)
                {
                    _log.Debug("Failed to set power [" + powerCommand.ToString("G") + "] for IP=" + host.IpAddress + " -> "+ e);
                    // The message depends only on the command; the exception itself goes only to
                    // the debug log.
                    results.Add(host.Id, powerCommand == PowerCommand.On ? "Не удалось выполнить команду 'Включить устройство'" : "Не удалось выполнить команду 'Выключить устройство'");
                }
            }
            return results;
        }

        /// <summary>
        /// Works like SetPower: every host must exist and the user needs device admin permission on
        /// each before any reload starts. Failures for single hosts come back as host id to message
        /// entries.
        /// </summary>
        public async Task<Dictionary<int, string>> Reload(ISet<int> hostIds, Common.ApiModels.User.UserModel user)
        {
            var results = new Dictionary<int, string>();
            var hosts = await _hostService.GetHosts(hostIds).ConfigureAwait(false);
            if (hosts.Count != hostIds.Count)
                throw new VallalinNotFoundException("host not found");
            
            _log.Debug("HostIds for reload: " + String.Join(',', hostIds));
            foreach (var host in hosts)
            {
                if (!await _obacConfiguration.HasPermissionOnHost(user.Id, host, _hostService, ObacPermissions.PermissionDeviceAdmin).ConfigureAwait(false))
                {
                    throw new VallalinPermissionException("Permission denied on host");
                }
            }
            
            foreach (var host in hosts)
            {
                try
                {
                    var profile = await _profileJsonDatabaseService.TryFindProfile(host.Model.Id, host.ProfileId, true).ConfigureAwait(false);
                    if (profile == null)
                        throw new VallalinNotFoundException($"Profile for host with id {host.Id} not found");
                        var action = profile.GetSupportedAction(ApiValues.Actions.Reload);
                        if (action == null)
                            throw new VallalinNotFoundException($"Action {ApiValues.Actions.Reload} not found in profile for host with id {host.Id}");

                    var hostInfo = _hostInfoFactory.Create(host, _configService.IpmiToolPath);
                    await _deviceModelDataCollector.RunAction(hostInfo, action, null).ConfigureAwait(false);
                    _log.Debug($"Host with Id {hostInfo.HostId} was reloaded");
                    _log.Info($"Force collect (with cancellation) for host id={host.Id}");
                    // The audit entry below is written only after the action and the forced
                    // notification completed for this host.
                    _hostRedisNotificationService.NotifyHostUpdatedForce(host.Id);

                    LogModel logModel = new LogModel(LogName.ResetCommand, user.Username, user.Id, $"Перезагрузка для {HostDumper.DumpFullName(host)}");
                    await _vallalinLogger.LogAsync(logModel.ToLogString()).ConfigureAwait(false);
                }
                catch (Exception e)
                {
                    _log.Debug("Failed to reset for IP=" + host.IpAddress + " -> " + e);
                    results.Add(host.Id, "Не удалось выполнить команду 'Перезагрузить устройство'");
                }
            }
            return results;
        }

        /// <summary>
        /// Unlike the batch commands, every failure here throws. A missing host, profile or action
        /// gives not found, and a failing device call becomes a bad request, with the original
        /// exception kept in the debug log.
        /// </summary>
        public async Task Identify(int hostId, IdentifyCommand identifyCommand, Common.ApiModels.User.UserModel user)
        {
            var host = await _hostService.GetHostById(hostId).ConfigureAwait(false);

            if (host != null)
            {
                if (!await _obacConfiguration.HasPermissionOnHost(user.Id, host, _hostService, ObacPermissions.PermissionDeviceAdmin).ConfigureAwait(false))
                {
                    throw new VallalinPermissionException("Permission denied on host");
                }
                
                var profile = await _profileJsonDatabaseService.TryFindProfile(host.Model.Id, host.ProfileId, true).ConfigureAwait(false);
                if (profile != null)
                {
                    var actionType = identifyCommand == IdentifyCommand.On ? ApiValues.Actions.Identify : ApiValues.Actions.IdentifyOff;
                    var action = profile.GetSupportedAction(actionType);
                    if (action == null)
                        throw new VallalinNotFoundException($"Action {actionType} not found in profile for host with id {host.Id}");

                    var hostInfo = _hostInfoFactory.Create(host, _configService.IpmiToolPath);
                    try
                    {
                        await _deviceModelDataCollector.RunAction(hostInfo, action).ConfigureAwait(false);
                    }
                    catch (Exception e)
                    {
                        _log.Debug(e);
                        throw new VallalinBadRequestException(
                            identifyCommand == IdentifyCommand.On
                                ? "Не удалось выполнить команду 'Включить подстветку'"
                                : "Не удалось выполнить команду 'Выключить подстветку'");
                    }
                    // Reached only when the device call succeeded, so failed attempts leave no
                    // audit entry.
                    LogModel logModel = identifyCommand == IdentifyCommand.On ? new LogModel(LogName.StartUidCommand, user.Username, user.Id, $"Включение UID для {HostDumper.DumpFullName(host)}") : new LogModel(LogName.StopUidCommand, user.Username, user.Id, $"Выключение UID для {HostDumper.DumpFullName(host)}");
                    await _vallalinLogger.LogAsync(logModel.ToLogString()).ConfigureAwait(false);
                }
                else
                {
                    throw new VallalinNotFoundException($"Profile for host with id {host.Id} not found");
                }
            }
            else
            {
                throw new VallalinNotFoundException($"Host with id {hostId} not found");
            }
        }

        /// <summary>
        /// Returns true only when the profile's LED status variable is collected with a defined
        /// value whose text is "lit" in any letter case. A missing host or profile throws, but a
        /// profile without the variable or an undefined value gives false.
        /// </summary>
        public async Task<bool> GetLedStatus(int hostId, Common.ApiModels.User.UserModel user)
        {
            var host = await _hostService.GetHostById(hostId).ConfigureAwait(false);

            if (host != null)
            {
                // Operator or admin permission is enough; because of the short-circuit &&, the
                // admin check runs only when the operator check fails.
                if(!await _obacConfiguration.HasPermissionOnHost(user.Id, host, _hostService, ObacPermissions.PermissionDeviceOperator).ConfigureAwait(false) &&
                   !await _obacConfiguration.HasPermissionOnHost(user.Id, host, _hostService, ObacPermissions.PermissionDeviceAdmin).ConfigureAwait(false))
                {
                    throw new VallalinPermissionException("Permission denied on host");
                }
                var profile = await _profileJsonDatabaseService.TryFindProfile(host.Model.Id, host.ProfileId, true).ConfigureAwait(false);
                if (profile != null)
                {
                    if (profile.WellKnownVariables.TryGetValue(ApiValues.WellKnownVariables.LedStatus,
                        out var ledStatusVariable))
                    {
                        var hostInfo = _hostInfoFactory.Create(host, _configService.IpmiToolPath);
                        var ledStatus = await _deviceModelDataCollector.CollectVariable(ledStatusVariable, hostInfo).ConfigureAwait(false);
                        // A null result, null data, null value or an undefined value all fall
                        // through to the final false.
                        if (ledStatus?.Data?.Value != null && !ledStatus.Data.IsUndefined)
                        {
                            return String.Equals(ledStatus.Data.Value.ToString(), "lit", StringComparison.InvariantCultureIgnoreCase);
                        }
                    }
                }
                else
                {
                    throw new VallalinNotFoundException($"Profile for host with id {host.Id} not found");
                }
            }
            else
            {
                throw new VallalinNotFoundException($"Host with id {hostId} not found");
            }

            return false;
        }
    }
}
