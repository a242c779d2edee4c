using System;

namespace Vallalin.Common.Obac
{
    /// <summary>
    /// Перечисление разрешений, доступных для назначения
    /// </summary>
    public static class ObacPermissions
    {
        /// <summary>
        /// Работа (управление) с устройствами
        /// </summary>
        public static Guid PermissionDeviceOperator =>
            new Guid("00000001-1000-5000-8fe3-f7ccf2100004");

        /// <summary>
        /// Управление устройствами (полный доступ)
        /// </summary>
        public static Guid PermissionDeviceAdmin => 
            new Guid("00000002-1000-5000-8fe3-f7ccf2100004");
    }
}
