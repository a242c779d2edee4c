/*
 * Manages schedules. It reads them as models or entities and creates, updates and deletes them
 * through the repository. After each successful write it raises ScheduleCreated, ScheduleUpdated
 * or ScheduleDeleted with the stored entity, so subscribers act on what was actually saved. Host
 * ids on a model are resolved to host entities before conversion. GetSupportedDevices filters all
 * hosts by command support and user permission. It builds a device list and adds the rack name
 * when the host's group is found.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Vallalin.Common.ApiModels.Schedule;
using Vallalin.Common.ApiModels.UpdateFirmware;
using Vallalin.Common.ApiModels.User;
using Vallalin.Common.Enums;
using Vallalin.Common.Extensions;
using Vallalin.Common.Obac;
using Vallalin.Common.Profile;
using Vallalin.Common.Threading;
using Vallalin.Dal.DB.Entities;
using Vallalin.Dal.Extensions;
using Vallalin.Dal.Repositories.Schedule;
using Vallalin.Inventory;
using ApiValues = Vallalin.Inventory.ApiValues;
using Vallalin.Inventory.DeviceModels;
using Vallalin.SharedLogic.Permissions;
using Vallalin.SharedLogic.Services;
using Vallalin.SharedLogic.Services.FirmwareUpdate;
using Selrelio.OBAC.Core.Config;

namespace Vallalin.SharedLogic.Schedule.Services;

public class ScheduleService
{
    private readonly ScheduleRepository _repository;
    private readonly HostService _hostService;
    private readonly GroupService _groupService;
    private readonly ProfileJsonDatabaseService _profileService;
    private readonly IFirmwareUpdateService _firmwareUpdateService;
    private readonly IObacConfiguration _obacConfiguration;

    public ScheduleService(ScheduleRepository repository, HostService hostService, GroupService groupService,
        ProfileJsonDatabaseService profileService, 
        IFirmwareUpdateService firmwareUpdateService,
        IObacConfiguration obacConfiguration)
    {
        _repository = repository;
        _hostService = hostService;
        _groupService = groupService;
        _profileService = profileService;
        _firmwareUpdateService = firmwareUpdateService;
        _obacConfiguration = obacConfiguration;
    }

    /// <summary>
    /// Handlers are awaited one after another through SafeRaiseSequentiallyAsync, each receiving
    /// the entity returned by the repository.
    /// </summary>
    public event Func<ScheduleEntity, Task> ScheduleCreated;
    public event Func<ScheduleEntity, Task> ScheduleDeleted;
    public event Func<ScheduleEntity, Task> ScheduleUpdated;

    public async Task<IEnumerable<ScheduleModel>> GetAll()
    {
        var schedules = await _repository.GetAll().ConfigureAwait(false);
        return schedules.Select(x => x.ToModel());
    }

    public Task<IList<ScheduleEntity>> GetAllAsEntity()
    {
        return _repository.GetAll();
    }

    public async Task<ScheduleModel> Get(int scheduleId)
    {
        var schedule = await _repository.Get(scheduleId).ConfigureAwait(false);
        // Returns null when no schedule has this id.
        return schedule?.ToModel();
    }

    public async Task<IEnumerable<ScheduleModel>> GetByIds(ISet<int> schedulesIds)
    {
        var schedules = await _repository.GetByIds(schedulesIds).ConfigureAwait(false);
        return schedules.Select(x => x.ToModel());
    }

    public async Task<ScheduleModel> Create(ScheduleModel schedule)
    {
        // Any state sent by the caller is overwritten; new schedules always start Active.
        schedule.State = ScheduleState.Active;

        // A null host id set means the schedule is created with no hosts instead of querying the
        // host service.
        var hosts = schedule.HostsIds == null ? Array.Empty<HostEntity>() : await _hostService.GetHosts(schedule.HostsIds).ConfigureAwait(false);

        var created = await _repository.Create(schedule.ToEntity(hosts)).ConfigureAwait(false);
        var result = created.ToModel();

        // Raised only after the repository create returns, with the created entity (including its
        // stored id) rather than the incoming model.
        await ScheduleCreated.SafeRaiseSequentiallyAsync(created).ConfigureAwait(false);
        return result;
    }

    public Task<Tuple<ScheduleModel, string>> Update(ScheduleModel schedule, bool updateLastStartTime, bool updateFromEngine)
    {
        // Update and UpdateSilent share UpdateInternal and differ only in whether ScheduleUpdated
        // is raised; Update also returns the repository message.
        return UpdateInternal(schedule, true, updateLastStartTime, updateFromEngine);
    }

    public Task UpdateSilent(ScheduleModel schedule, bool updateLastStartTime, bool updateFromEngine)
    {
        return UpdateInternal(schedule, false, updateLastStartTime, updateFromEngine);
    }

    public async Task<ScheduleModel> Delete(int scheduleId)
    {
        ScheduleModel result = null;

        var deleted = await _repository.Delete(scheduleId).ConfigureAwait(false);
        // A null from the repository means nothing was deleted; the method then returns null and
        // raises no event.
        if (deleted != null)
        {
            result = deleted.ToModel();

            await ScheduleDeleted.SafeRaiseSequentiallyAsync(deleted).ConfigureAwait(false);
        }

        return result;
    }

    public async Task<IList<ScheduleEntity>> DeleteAll()
    {
        var deletedSchedules = await _repository.DeleteAll();

        // One ScheduleDeleted event per deleted schedule, raised in the order the repository
        // returned them, each awaited before the next.
        foreach (var deletedSchedule in deletedSchedules)
        {
            await ScheduleDeleted.SafeRaiseSequentiallyAsync(deletedSchedule).ConfigureAwait(false);
        }

        return deletedSchedules;
    }

    public async Task ExecuteImmediately(int scheduleId)
    {
        var schedule = await _repository.Get(scheduleId).ConfigureAwait(false);

        if (schedule != null)
        {
            // The flag is set only on the loaded entity and is not saved here; it reaches
            // ScheduleUpdated subscribers through the event argument.
            schedule.ExecuteImmediately = true;

            await ScheduleUpdated.SafeRaiseSequentiallyAsync(schedule).ConfigureAwait(false);
        }
    }

    public async Task<IEnumerable<DeviceForScheduleModel>> GetSupportedDevices(ScheduleCommand command,
        string firmwareUpdateRef,
        UserModel user)
    {
        var result = new List<DeviceForScheduleModel>();
        var allHosts = await _hostService.GetAll();
        FileUploadAndValidationResult fwUpdateInfo = null;
        // Firmware info is looked up once, before the loop, and shared by every host check.
        if (command == ScheduleCommand.FirmwareUpdate)
        {
            fwUpdateInfo = await _firmwareUpdateService.GetFirmwareUpdateInfoByReference(firmwareUpdateRef);
        }

        foreach (var host in allHosts)
        {
            var supported = false;
            if (command != ScheduleCommand.FirmwareUpdate)
            {
                // For power commands, a host qualifies only when its profile is found and holds
                // exactly one action of the command's type. The user must also have operator
                // permission, or admin permission as a fallback.
                var profile = await _profileService.TryFindProfile(host.Model.Id, host.ProfileId);

                if (profile != null)
                {
                    var actionType = command == ScheduleCommand.Reload
                        ? ApiValues.Actions.Reload
                        : command == ScheduleCommand.PowerOn
                            ? ApiValues.Actions.PowerOn
                            : ApiValues.Actions.PowerOff;
                    var supportedCommand = profile.Actions.SingleOrDefault(x =>
                        ScheduledTaskActionInfo.IsActionType(x, actionType));
                    if (supportedCommand != null)
                    {
                        var hasPermission =
                            await _obacConfiguration.HasPermissionOnHost(user.Id, host, _hostService, ObacPermissions.PermissionDeviceOperator).ConfigureAwait(false);
                        // The admin check is made only when the operator check fails, so an
                        // operator needs one permission query.
                        if (!hasPermission)
                            hasPermission =
                                await _obacConfiguration.HasPermissionOnHost(user.Id, host, _hostService, ObacPermissions.PermissionDeviceAdmin).ConfigureAwait(false);
                        if (hasPermission)
                        {
                            supported = true;
                        }
                    }
                }
            }
            else
            {
                // For firmware updates, the host model must equal the package's model. An empty
                // ProfileIds list accepts any profile. Example: ProfileIds {3, 5} admits a host
                // with profile 5 but not one with profile 4. A null fwUpdateInfo excludes every
                // host.
                var firmwareMatches = fwUpdateInfo != null 
                                        && host.Model.Id == fwUpdateInfo.ModelId 
                                        && (!fwUpdateInfo.ProfileIds.Any() 
                                                    || fwUpdateInfo.ProfileIds.Contains(host.ProfileId));
                // Only device admins may schedule firmware updates; operator permission is not
                // checked here.
                if (firmwareMatches)
                    firmwareMatches = await _obacConfiguration.HasPermissionOnHost(user.Id, host, _hostService, ObacPermissions.PermissionDeviceAdmin).ConfigureAwait(false);
                if (firmwareMatches)
                {
                    supported = true;
                }
            }

            if (supported)
            {
                var model = new DeviceForScheduleModel
                {
                    Id = host.Id, Model = host.Model.Name, Type = host.HostType.DisplayName,
                    IpAddress = host.IpAddress, PositionInRack = host.PositionInRack
                };
                // The rack name is filled only when the host has a rack id and the group service
                // finds that group; otherwise it stays unset.
                if (host.RackId.HasValue)
                {
                    var rack = await _groupService.GetGroup(host.RackId.Value);
                    if (rack != null)
                    {
                        model.RackName = rack.Name;
                    }
                }

                result.Add(model);
            }
        }

        return result;
    }

    private async Task<Tuple<ScheduleModel, string>> UpdateInternal(ScheduleModel schedule, bool raiseEvent,
        bool updateLastStartTime, bool updateFromEngine)
    {
        Tuple<ScheduleModel, string> result = null;

        // Host ids are resolved the same way as in Create, with null giving an empty host list.
        var hosts = schedule.HostsIds == null ? Array.Empty<HostEntity>() : await _hostService.GetHosts(schedule.HostsIds).ConfigureAwait(false);

        var (updated, message) =
            await _repository.Update(schedule.ToEntity(hosts), updateLastStartTime, updateFromEngine)
                .ConfigureAwait(false);
        // A null entity from the repository makes the whole result null and skips the event, even
        // if the repository also returned a message.
        if (updated != null)
        {
            result = new Tuple<ScheduleModel, string>(updated.ToModel(), message);
            if (raiseEvent)
            {
                await ScheduleUpdated.SafeRaiseSequentiallyAsync(updated).ConfigureAwait(false);
            }
        }

        return result;
    }
}
