/*
 * Returns one page of host events for a rack group, limited to devices the user can see as device
 * operator or device admin. It gathers permitted group hosts, then software attached to each group
 * host and to that host's modules. The collected ids are passed to the event repository with the
 * status, sorting and paging arguments.
 */
using Vallalin.Common.ApiModels.Host;
using Vallalin.Common.ApiModels.User;
using Vallalin.Common.Enums;
using Vallalin.Common.Enums.Sort;
using Vallalin.Common.Obac;
using Vallalin.Dal.DB.Entities;
using Vallalin.Dal.Extensions;
using Vallalin.Dal.Repositories.HostEvent;
using Vallalin.SharedLogic.Permissions;
using Selrelio.OBAC.Core.Config;

namespace Vallalin.SharedLogic.Services;

public class GroupEventService
{
    private readonly HostEventRepository _hostEventRepository;
    private readonly HostService _hostService;
    private readonly IObacConfiguration _obacConfiguration;

    public GroupEventService(HostEventRepository hostEventRepository, HostService hostService, IObacConfiguration obacConfiguration)
    {
        _hostEventRepository = hostEventRepository;
        _hostService = hostService;
        _obacConfiguration = obacConfiguration;
    }

    public async Task<IEnumerable<HostEventModel>> GetGroupEvents(GroupEntity group, ISet<HostStatus> status, int page, int size, HostEventsSortableColumns sortColumn, SortOrder sortOrder, UserModel user)
    {
        var hostIds = new HashSet<int>();
        
        // The admin check is only awaited when the operator check fails, because ||
        // short-circuits.
        foreach (var host in group.Hosts)
        {
            if (await _obacConfiguration.HasPermissionOnHost(user.Id, host, _hostService, ObacPermissions.PermissionDeviceOperator) ||
                await _obacConfiguration.HasPermissionOnHost(user.Id, host, _hostService, ObacPermissions.PermissionDeviceAdmin))
            {
                hostIds.Add(host.Id);
            }
        }

        // Attached software is judged on its own permissions, whether or not its parent host
        // passed the loop above; modules contribute only their software, never their own ids.
        foreach (var host in group.Hosts)
        {
            var softwareList = await _hostService.GetAttachedSoftware(host.Id).ConfigureAwait(false);
            
            foreach (var software in softwareList)
            {
                if (await _obacConfiguration.HasPermissionOnHost(user.Id, software, _hostService, ObacPermissions.PermissionDeviceOperator) ||
                    await _obacConfiguration.HasPermissionOnHost(user.Id, software, _hostService, ObacPermissions.PermissionDeviceAdmin))
                {
                    hostIds.Add(software.Id);
                }
            }

            var moduleList = await _hostService.GetAttachedModules(host.Id).ConfigureAwait(false);

            foreach (var module in moduleList)
            {
                softwareList = await _hostService.GetAttachedSoftware(module.Id).ConfigureAwait(false);

                foreach (var software in softwareList)
                {
                    if (await _obacConfiguration.HasPermissionOnHost(user.Id, software, _hostService, ObacPermissions.PermissionDeviceOperator) ||
                        await _obacConfiguration.HasPermissionOnHost(user.Id, software, _hostService, ObacPermissions.PermissionDeviceAdmin))
                    {
                        hostIds.Add(software.Id);
                    }
                }
            }
        }

        // Ids reached through several paths appear once thanks to the HashSet, and an empty set is
        // still sent when the user may see no device.
        var entities = await _hostEventRepository.GetHostEvents(hostIds, null, null, null, status, sortColumn,
            sortOrder, page, size).ConfigureAwait(false);

        return entities.Select(x => x.ToModel());
    }
}
