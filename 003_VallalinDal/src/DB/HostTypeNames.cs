/*
 * Lists host type names as lowercase strings: three constants and two static fields.
 */
namespace Vallalin.Dal.DB;

public static class HostTypeNames
{
    public const string SERVER = "server";
    public const string STORAGE = "storage";
    public const string SWITCH = "switch";
    public static string JBOD = "jbod";
    public static string Software = "software";
}
