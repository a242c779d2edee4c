/*
 * Fixed string names for the device time, power status, LED status and GUID variables.
 */
namespace Vallalin.Inventory.ApiValues;

public static class WellKnownVariables
{
    public static string DeviceTime = "DEVICE_TIME";
    public static string PowerStatus = "POWER_STATUS";
    public static string LedStatus = "LED_STATUS";
    public static string Guid = "GUID";
}
