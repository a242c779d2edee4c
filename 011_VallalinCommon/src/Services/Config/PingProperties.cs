/*
 * Ping settings: tool path, attempt count and per-attempt timeout in seconds.
 */
namespace Vallalin.Common.Services.Config
{
    public class PingProperties
    {
        public string pingPath;
        public int AttemptsCount;
        public int AttemptTimeoutInSeconds;
    }
}
