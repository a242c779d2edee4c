/*
 * IsInDocker is fixed at type initialization, matching "Docker" ignoring case and false when
 * unset; GetRunMode rereads the variable on each call.
 */
namespace Vallalin.Common.Types;

public static class Docker
{
    public static readonly bool IsInDocker = string.Equals(Environment.GetEnvironmentVariable("RUN_MODE")!, "Docker", StringComparison.InvariantCultureIgnoreCase);

    public static string GetRunMode()
    {
        return Environment.GetEnvironmentVariable("RUN_MODE") ?? "Standart";
    }
}
