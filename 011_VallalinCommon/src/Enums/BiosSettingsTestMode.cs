/*
 * Three BIOS settings test modes. Test and TestSecure follow Disabled as 1 and 2.
 */
namespace Vallalin.Common.Enums;

public enum BiosSettingsTestMode
{
    Disabled = 0,
    Test,
    TestSecure
}
