/*
 * Builds a zip download of system events for a rack group, covering the hosts, attached software
 * and module software the user may see as device operator or admin. A CSV is staged in a
 * GUID-named directory under the current working directory, zipped, read back and returned. The
 * finally block removes both the directory and the zip, even when a lookup or write throws. The
 * header and the event rows use the same device-time flag, so their columns line up.
 */
using Vallalin.Common.ApiModels;
using Vallalin.Common.ApiModels.User;
using Vallalin.Common.Obac;
using Vallalin.Common.Profile;
using Vallalin.Dal.Repositories.HostEvent;
using Vallalin.Inventory.ApiValues;
using Vallalin.SharedLogic.Permissions;
using Vallalin.SharedLogic.Types;
using Selrelio.OBAC.Core.Config;
using System.IO.Compression;
using System.Text;

namespace Vallalin.SharedLogic.Services;

public class GroupLogService
{
    private readonly GroupService _groupService;
    private readonly HostService _hostService;
    private readonly HostEventRepository _hostEventRepository;
    private readonly ProfileJsonDatabaseService _profileService;
    private readonly IObacConfiguration _obacConfiguration;

    public GroupLogService(
        GroupService groupService,
        HostService hostService,
        HostEventRepository hostEventRepository,
        ProfileJsonDatabaseService profileService,
        IObacConfiguration obacConfiguration)
    {
        _groupService = groupService;
        _hostService = hostService;
        _hostEventRepository = hostEventRepository;
        _profileService = profileService;
        _obacConfiguration = obacConfiguration;
    }

    /// <summary>
    /// Retrieves the events of all hosts in a rack
    /// </summary>
    /// <param name="groupId"> rack id </param>
    public async Task<VallalinFile> GetGroupEvents(int groupId, UserModel user)
    {
        // The GUID keeps concurrent exports, even for the same rack, from sharing a directory or
        // zip. The zip sits beside the directory rather than inside it, so it is not part of its
        // own source. The caller only sees the name rack_<id>.zip.
        var directoryName = Guid.NewGuid().ToString();
        var zipFileName = $"rack_{groupId}.zip";
        var zipFileFullName = directoryName + "_" + zipFileName;

        Directory.CreateDirectory(directoryName);
        
        try
        {
            var group = await _groupService.GetGroup(groupId);
            var sb = new StringBuilder();
            var supportDeviceTime = false;

            // Device time is included once any permitted host's profile lists the DeviceTime
            // well-known variable; the loop stops at the first such host, and hosts without a
            // profile are skipped.
            foreach (var host in group.Hosts)
            {
                if (await _obacConfiguration.HasPermissionOnHost(user.Id, host, _hostService, ObacPermissions.PermissionDeviceOperator) ||
                    await _obacConfiguration.HasPermissionOnHost(user.Id, host, _hostService, ObacPermissions.PermissionDeviceAdmin))
                {
                    var profile = await _profileService.TryFindProfile(host.Model.Id, host.ProfileId, true);

                    if (profile != null)
                    {
                        supportDeviceTime |= profile.WellKnownVariables.ContainsKey(WellKnownVariables.DeviceTime);

                        if (supportDeviceTime)
                        {
                            break;
                        }
                    }
                }
            }

            VallalinEventsWriter.WriteHeaderForVallalinEvents(sb, supportDeviceTime);

            var hostIds = new HashSet<int>();

            // Unlike GroupEventService, software and module software are gathered only under hosts
            // the user may see, and each software item still needs its own permission.
            foreach (var host in group.Hosts)
            {
                if (await _obacConfiguration.HasPermissionOnHost(user.Id, host, _hostService, ObacPermissions.PermissionDeviceOperator) ||
                    await _obacConfiguration.HasPermissionOnHost(user.Id, host, _hostService, ObacPermissions.PermissionDeviceAdmin))
                {
                    hostIds.Add(host.Id);

                    var softwareList = await _hostService.GetAttachedSoftware(host.Id);

                    foreach(var software in softwareList)
                    {
                        if (await _obacConfiguration.HasPermissionOnHost(user.Id, software, _hostService, ObacPermissions.PermissionDeviceOperator) ||
                            await _obacConfiguration.HasPermissionOnHost(user.Id, software, _hostService, ObacPermissions.PermissionDeviceAdmin))
                        {                            
                            hostIds.Add(software.Id);
                        }
                    }

                    // Modules are walked only for their software; module ids themselves are not
                    // added.
                    var moduleList = await _hostService.GetAttachedModules(host.Id).ConfigureAwait(false);

                    foreach (var module in moduleList)
                    {
                        softwareList = await _hostService.GetAttachedSoftware(module.Id).ConfigureAwait(false);

                        foreach(var software in softwareList)
                        {
                            if (await _obacConfiguration.HasPermissionOnHost(user.Id, software, _hostService, ObacPermissions.PermissionDeviceOperator) ||
                                await _obacConfiguration.HasPermissionOnHost(user.Id, software, _hostService, ObacPermissions.PermissionDeviceAdmin))
                            {                                
                                hostIds.Add(software.Id);
                            }
                        }
                    }
                }
            }

            await CollectAndWriteVallalinEvents(hostIds, sb, supportDeviceTime);

            await File.WriteAllTextAsync(Path.Combine(directoryName, "system_events.csv"), sb.ToString(), Encoding.UTF8);

            ZipFile.CreateFromDirectory(directoryName, zipFileFullName);

            return new VallalinFile(zipFileName, await File.ReadAllBytesAsync(zipFileFullName), "application/zip");
        }
        finally
        {
            if (Directory.Exists(directoryName))
            {
                Directory.Delete(directoryName, true);
            }

            // File.Delete does not throw when the zip was never created, so cleanup also completes
            // after an early failure.
            File.Delete(zipFileFullName);
        }
    }

    /// <summary>
    /// Reads every event for the ids, with no paging or status filter, and appends them below the
    /// header already in sb.
    /// </summary>
    private async Task CollectAndWriteVallalinEvents(ISet<int> hostIds, StringBuilder sb, bool supportDeviceTime)
    {
        var hostEvents = await _hostEventRepository.GetHostEvents(hostIds);

        VallalinEventsWriter.WriteEvents(sb, hostEvents, supportDeviceTime);
    }
}
