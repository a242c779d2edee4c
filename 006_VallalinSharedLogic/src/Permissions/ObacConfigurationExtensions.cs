/*
 * Works out a user's device permission level on hosts and catalogs through IObacConfiguration. The
 * effective-permission methods ask for admin first and operator second, so the highest level wins,
 * and the answer is None when neither is held. The host check grants access at once to the root
 * user and to the host owner, then asks OBAC, and for modules and software hosts with a parent it
 * also tries the parent host. GetDirectVallalinPermission reads only the permissions assigned
 * directly on one entry.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using Vallalin.Common.Obac;
using Vallalin.Common.Types;
using Vallalin.Dal.DB;
using Vallalin.Dal.DB.Entities;
using Vallalin.SharedLogic.Services;
using Selrelio.OBAC.Core.Config;
using Selrelio.OBAC.Core.Hierarchy;

namespace Vallalin.SharedLogic.Permissions;

public static class ObacConfigurationExtensions
{
    /// <summary>
    /// Выбираем наилучшие привилегия из всех, которые есть у пользователя
    /// </summary>
    public static async Task<Permission> GetEffectiveVallalinPermission(this IObacConfiguration configuration, int userId, HostEntity host, HostService hostService)
    {
        Permission permission = Permission.None;
        // The operator check runs only when admin is refused, so at most two permission lookups
        // are made and Admin takes precedence over Operator.
        if (await configuration.HasPermissionOnHost(userId, host, hostService, ObacPermissions.PermissionDeviceAdmin))
        {
            permission = Permission.Admin;
        }
        else if (await configuration.HasPermissionOnHost(userId, host, hostService, ObacPermissions.PermissionDeviceOperator))
        {
            permission = Permission.Operator;
        }
        return permission;
    }
    
    public static async Task<Permission> GetEffectiveVallalinPermission(this IObacConfiguration configuration, int userId, CatalogEntity catalog)
    {
        Permission permission = Permission.None;
        // Same admin-then-operator order as the host overload, but without the owner or
        // parent-host rules.
        if (await configuration.HasPermissionOnCatalog(userId, catalog, ObacPermissions.PermissionDeviceAdmin))
        {
            permission = Permission.Admin;
        }
        else if (await configuration.HasPermissionOnCatalog(userId, catalog, ObacPermissions.PermissionDeviceOperator))
        {
            permission = Permission.Operator;
        }
        return permission;
    }
    
    public static async Task<bool> HasPermissionOnHost(this IObacConfiguration configuration, int userId, HostEntity host, HostService hostService, Guid permission)
    {
        // root user можно редактировать любое устройство
        // owner может редактировать свои устройства
        bool hasPermission = userId == RootUser.Id || host.OwnerId == userId;

        if (!hasPermission)
        {
            hasPermission = await configuration.HasPermission(userId, host, permission);

            if (!hasPermission)
            {
                // Inheritance from the parent applies only to hosts with a ParentHostId that are
                // modules or of the software host type; for example, an unpermitted module in a
                // chassis gets the user's permission on that chassis.
                if (host.ParentHostId.HasValue && (host.Model.FormFactor == FormFactor.Module || host.Model.HostType.Name == HostTypeNames.Software))
                {
                    // для модулей и программных моделей проверяем право на родительский хост
                    HostEntity? parentHost = await hostService.GetHostById(host.ParentHostId.Value);
                    // If the parent id no longer resolves to a host, access stays denied.
                    if (parentHost != null)
                    {
                        hasPermission = await configuration.HasPermission(userId, parentHost, permission);
                    }
                }
            }
        }

        return hasPermission;
    }

    public static async Task<bool> HasPermissionOnCatalog(this IObacConfiguration configuration, int userId, CatalogEntity catalog, Guid permission)
    {
        if (userId == RootUser.Id)
        {
            // root user можно редактировать любой каталог
            return true;
        }
        
        return await configuration.HasPermission(userId, catalog, permission);
    }

    /// <summary>
    /// Кастыль для /hosts/{hostId}/get-effective-permission
    /// Ищем только локальные привилегии пользователя.
    /// </summary>
    public static async Task<Permission> GetDirectVallalinPermission(
        this IObacConfiguration configuration,
        int userId,
        IEntry entry)
    {
        // SingleOrDefault expects at most one direct entry per user; a second entry for the same
        // user throws instead of being merged.
        var userPermissionInfo = (await configuration.GetDirectPermissions(entry).ConfigureAwait(false)).SingleOrDefault(x => x.UserId == userId);

        if (userPermissionInfo != null)
        {
            var permission = userPermissionInfo.Permissions.SingleOrDefault(p => p == ObacPermissions.PermissionDeviceAdmin);
            // SingleOrDefault on Guids yields Guid.Empty when the admin permission is absent, and
            // that value is the signal to look for operator.
            if (permission == Guid.Empty)
                permission = userPermissionInfo.Permissions.Single(p => p == ObacPermissions.PermissionDeviceOperator);

            return permission.ToVallalinPermission();
        }

        return Permission.None;
    }
}
