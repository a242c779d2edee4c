/*
 * Polling settings, grouped into nested holders: collector refresh rate, collector thread count,
 * and the REST host and port as strings. ConfigService fills all three.
 */
namespace Vallalin.Common.Services.Config
{
    public class PollingProperties
    {
        public RefreshRateInfo RefreshRate;
        public ThreadsInfo Threads;
        public RestInfo Rest;

        public class RefreshRateInfo
        {
            public int collector;
        }

        public class ThreadsInfo
        {
            public int collector;
        }

        public class RestInfo
        {
            public string ip;
            public string port;
        }
    }
}
