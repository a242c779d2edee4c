/*
 * Describes a device: id, Guid, name, serial, OS version and optional OS name, status, two
 * separate IP strings, model, type, and an optional rack position and rack name.
 */
using System;
using Vallalin.Common.Enums;

namespace Vallalin.Common.ApiModels.Schedule
{
    public class DeviceForScheduleModel
    {
        public int Id { get; set; }
        public Guid Guid { get; set; }
        public string Name { get; set; }
        public string SerialNumber { get; set; }
        public string OsVersion { get; set; }
        public OsName? OsName { get; set; }
        public HostStatus Status { get; set; }
        public string Ip { get; set; }
        public string IpAddress { get; set; }
        public string Model { get; set; }
        public string Type { get; set; }
        public long? PositionInRack { get; set; }
        public string RackName { get; set; }
    }
}
