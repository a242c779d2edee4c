using System;

namespace Vallalin.Common.Obac
{
    /// <summary>
    /// Типы объектов ACM модуля
    /// </summary>
    public static class ObacTypes
    {
        /// <summary>
        /// Устройства
        /// </summary>
        public static Guid Host => new Guid("d35b64d0-1000-5000-8fe3-f7ccf2100004");

        /// <summary>
        /// Каталог устройств
        /// </summary>
        public static Guid Catalog => new Guid("d35b64d0-1001-5001-8fe3-f7ccf2100004");
    }
}
