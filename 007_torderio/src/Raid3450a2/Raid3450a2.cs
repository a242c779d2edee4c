/*
 * Three plain data holders with public fields and no behaviour: one describes a controller
 * adapter, one a physical disk and one a logical disk. Nothing in this file fills or reads them,
 * so their values and units come entirely from whatever code populates them.
 */
using System;

namespace torderio.Raid3450a2
{
    public class RaidInfo
    {
        public int Index;
        public int ControllerId;
        public string AdapterName;
        public string SerialNumber;
        public string FirmwareVersion;
        public string BiosVersion;
        public string UefiVersion;
        public string ExpanderVersion;
        /// <summary>
        /// Nullable, so a temperature that was not reported stays null instead of reading as 0.
        /// </summary>
        public int? RocTemperature;
        public int? ExpanderTemperature;
    }

    public class PhysicalDiskInfo
    {
        public int DeviceId;
        public byte DeviceType;
        public byte DeviceState;
        public string VendorId;
        public string ProductId;
        public string SerialNumber;
        public string RevisionNumber;
        public byte SlotNumber;
        public byte InterfaceType;
        public byte Speed;
        public UInt64 SizeBytes;
        public UInt32 BlockSize;
        public byte PowerState;
        public byte Temperature;
        public byte SmartError;
        public byte RemovalState;
    }

    public class LogicalDiskInfo
    {
        public int DeviceId;
        public string DriveName;
        public int RaidLevel;
        public int State;
        public bool NoBadBlocks;
        public long SizeBytes;
    }
}
