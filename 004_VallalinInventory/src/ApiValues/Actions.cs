/*
 * Fixed string codes for device actions: power on and off, identify on and off, reload, and saving
 * or applying BIOS and BMC settings.
 */
namespace Vallalin.Inventory.ApiValues;

public static class Actions
{
    public static string PowerOn = "POWER_ON";
    public static string PowerOff = "POWER_OFF";
    public static string Identify = "IDENTIFY";
    public static string Reload = "RELOAD";
    public static string IdentifyOff = "IDENTIFY_OFF";
    public static string SaveBiosSettings = "SAVE_BIOS_SETTINGS";
    public static string ApplyBiosSettings = "APPLY_BIOS_SETTINGS";
    public static string SaveBmcSettings = "SAVE_BMC_SETTINGS";
    public static string ApplyBmcSettings = "APPLY_BMC_SETTINGS";
}
