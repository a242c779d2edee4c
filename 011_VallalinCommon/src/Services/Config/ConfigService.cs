/*
 * Assembles runtime settings. Database, Redis and stub settings are injected, while ping, polling,
 * ipmitool and logging options are read from appSettings in the constructor, with built-in
 * defaults. Configuration is read only at construction time.
 */
using System.Collections.Generic;
using System.Configuration;
using Vallalin.Common.Stubs;

namespace Vallalin.Common.Services.Config
{
    public class ConfigService
    {
        public PollingProperties PollingProps;
        public StubProperties StubProps;
        public DbProperties DbProps;
        public VallalinRedisProperties RedisProperties { get; }
        public PingProperties PingProps;
        public Dictionary<string, string> IpmiCommands;
        public string IpmiToolPath;
        public bool ExtLoggingByErrors;

        public ConfigService(StubProperties stubProperties,
            DbProperties dbProperties,
            VallalinRedisProperties redisProperties)
        {
            DbProps = dbProperties;
            RedisProperties = redisProperties;
            StubProps = stubProperties;

            // Missing keys fall back to 3 attempts and 3 seconds. A present but non-numeric value
            // makes int.Parse throw, and the constructor fails.
            PingProps = new PingProperties
            {
                AttemptsCount = ConfigurationManager.AppSettings["PingAttemptsCount"] != null
                    ? int.Parse(ConfigurationManager.AppSettings["PingAttemptsCount"])
                    : 3,

                AttemptTimeoutInSeconds = ConfigurationManager.AppSettings["PingAttemptTimeoutInSeconds"] != null
                    ? int.Parse(ConfigurationManager.AppSettings["PingAttemptTimeoutInSeconds"])
                    : 3
            };


            // Defaults are 50 collector threads and a collector refresh rate of 60000. The REST
            // endpoint is fixed at localhost:9990 and is not read from configuration.
            PollingProps = new PollingProperties
            {
                Threads = new PollingProperties.ThreadsInfo
                {
                    collector = int.Parse(
                        ConfigurationManager.AppSettings["MaxCollectorPollThreads"] ?? "50")
                },
                RefreshRate = new PollingProperties.RefreshRateInfo
                {
                    collector =
                        int.Parse(ConfigurationManager.AppSettings["RefreshRateCollector"] ?? "60000")
                },
                Rest = new PollingProperties.RestInfo
                {
                    ip = "localhost",
                    port = "9990"
                }
            };

            IpmiToolPath = ConfigurationManager.AppSettings["IpmiToolPath"] ?? "ipmitool";
            // Starts empty, because the constructor reads no commands from configuration.
            IpmiCommands = new Dictionary<string, string>();

            // Defaults to true. Only text that bool.Parse accepts is allowed, such as "false" in
            // any letter case; other text throws.
            ExtLoggingByErrors =
                bool.Parse(ConfigurationManager.AppSettings["ExtendedLoggingByErrors"] ?? "true");
        }
    }

    public class DbProperties
    {
        public string PgHost;
        public string PgDatabse;
        public string PgUser;
        public string PgPassword;
        public int PgPort = 5432;
        public int MaxConnectionPoolSize;
        public int Timeout;

        /// <summary>
        /// Joins the fields into a key=value connection string. With defaults, PgPort gives
        /// port=5432, while MaxPoolSize and Timeout are 0 unless set.
        /// </summary>
        public string ToConnectionString() =>
            $"server={PgHost}; port={PgPort}; database={PgDatabse};user id={PgUser};password={PgPassword};MaxPoolSize={MaxConnectionPoolSize}; Timeout={Timeout}";
    }
}
