using System;
using Vallalin.Common.Enums;

namespace Vallalin.Inventory.Data.State
{
    public class MonitoringStateInfo
    {
        /// <summary>
        /// «Глубокая» инвентаризация может не выполняться и поле останется пустым
        /// (см. в выполняются ли блоки InvToolRun и SpecialvarListSummary=SerialNumber).
        /// </summary>
        public DateTime? LastInvetory { get; set; }
        /// <summary>
        /// This is the time of the last sensor poll.
        /// </summary>
        public DateTime? LastSensors { get; set; }
        public HostStatus DeviceStatus { get; set; }
    }
}
