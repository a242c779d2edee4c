/*
 * String constants naming two device modes, service and monitoring.
 */
namespace Vallalin.Dal.DB;

public static class DeviceModes
{
    public const string SERVICE = "SERVICE";
    public const string MONITORING = "MONITORING";
}
