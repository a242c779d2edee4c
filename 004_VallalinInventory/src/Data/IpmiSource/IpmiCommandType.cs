/*
 * Five kinds of IPMI query, from sensor states to the controller GUID.
 */
namespace Vallalin.Inventory.Data.IpmiSource;

public enum IpmiCommandType
{
    IpmiSensorStates,
    IpmiMcInfo,
    IpmiFru,
    LanPrint,
    IpmiMcGuid
}
