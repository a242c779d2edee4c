/*
 * Reads the ServerName value from Apache's default site config. On Windows the file is a relative
 * "000-default.conf" instead.
 */
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;

namespace Apache2
{
    public class VirtualHost
    {
        private readonly string _vallalinConfigPath = "/etc/apache2/sites-available/000-default.conf";

        public VirtualHost()
        {
            if(RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
            {
                _vallalinConfigPath = "000-default.conf";
            }
        }

        public async Task<string?> GetServerNameAsync(
            CancellationToken cancellationToken = default)
        {
            var lines = await File.ReadAllLinesAsync(_vallalinConfigPath, cancellationToken);

            // Lines are trimmed first, so indented directives match. For example, "  ServerName
            // example.org" yields "example.org", and the result is null when no line starts with
            // ServerName.
            var serverName = lines
                .Select(l => l.Trim())
                .FirstOrDefault(l => l.StartsWith("ServerName"))
                ?.Replace("ServerName", "")
                .Trim();

            return serverName;
        }
    }
}
