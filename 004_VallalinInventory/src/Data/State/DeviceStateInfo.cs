/*
 * Identity and addressing summary of one device in its state: model, host type, profile, serial
 * number, two IP addresses, title and GUID.
 */
using Vallalin.Common.Enums;
using System;

namespace Vallalin.Inventory.Data.State
{
    public class DeviceStateInfo
    {
        public int Id { get; set; }
        public string ModelName { get; set; }
        /// <summary>
        /// По сути - тип моделей - HostType.HostType.Name
        /// </summary>
        public string HostType { get; set; }
        public int ProfileId { get; set; }
        public string ProfileName { get; set; }
        public string SerialNumber { get; set; }
        public string Ip1 { get; set; }
        public string Ip2 { get; set; }
        public string Title { get; set; }
        public Guid Guid { get; set; }
    }
}
