/*
 * Holds one channel name, MaxSupportedDeviceCount, as a static string field.
 */
namespace Vallalin.Common.Licensing;

public static class LicenseRedisChannels
{
    public static string MaxSupportedDeviceCount = "maxSupportedDeviceCountArm";
}
