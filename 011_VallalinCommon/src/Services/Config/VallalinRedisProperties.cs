/*
 * Redis host and an entry expiry in milliseconds.
 */
namespace Vallalin.Common.Services.Config
{
    public class VallalinRedisProperties
    {
        public string Host { get; set; }

        public long ExpireInMs { get; set; }
    }
}
