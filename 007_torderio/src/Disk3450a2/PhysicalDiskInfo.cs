/*
 * Fields of one disk slot as ParseDiskInfo decodes them, serialized to JSON.
 */
namespace torderio.Disk3450a2;

public class PhysicalDiskInfo
{
    public byte SlotNumber;
    public byte IsPresent;
    public string Vendor;
    public string Model;
    public string FirmwareVersion;
    public string SerialNumber;
    public ulong SizeBytes;
}
