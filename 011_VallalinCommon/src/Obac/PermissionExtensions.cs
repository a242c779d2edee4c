/*
 * Converts between Permission values and OBAC permission GUIDs. The device operator and device
 * admin permissions map both ways.
 */
using System;

namespace Vallalin.Common.Obac
{
    public static class PermissionExtensions
    {
        public static Guid ToObacPermission(this Permission permission)
        {
            switch (permission)
            {
                case Permission.DEVICE_OPERATOR:
                    return ObacPermissions.PermissionDeviceOperator;
                case Permission.DEVICE_ADMIN:
                    return ObacPermissions.PermissionDeviceAdmin;
            }

            // Any other Permission value maps to Guid.Empty.
            return Guid.Empty;
        }

        public static Permission ToVallalinPermission(this Guid permission)
        {
            // An unknown GUID, Guid.Empty among them, gives Permission.None.
            var result = Permission.None;

            if (permission == ObacPermissions.PermissionDeviceOperator)
            {
                result = Permission.DEVICE_OPERATOR;
            }
            else if (permission == ObacPermissions.PermissionDeviceAdmin)
            {
                result = Permission.DEVICE_ADMIN;
            }

            return result;
        }
    }
}
