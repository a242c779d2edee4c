/*
 * Finds this machine's IPv4 address and reads the HTTP port from an Apache site config on disk.
 * When the Docker check is true, it runs three `sshcmd` shell commands. One lists every interface
 * address and two list the addresses of the quasavo-net and bridge Docker networks. The first
 * result left after removing those is returned. Otherwise it takes the first non-loopback IPv4
 * address that DNS returns for the host name. Any command that writes to stderr is logged and
 * rethrown as a bad-request exception.
 */
using System.Net;
using System.Net.Sockets;
using log4net;

namespace Vallalin.Common.Utils;

public static class AddressProvider
{
    private static readonly ILog _log = LogManager.GetLogger(typeof(AddressProvider));

    public static IPAddress GetLocalIPv4Address()
    {
        IPHostEntry Host = Dns.GetHostEntry(Dns.GetHostName());
        // Returns null when DNS gives no non-loopback IPv4 entry; GetHostNameIp passes that on as
        // null through the null-conditional call.
        return Host.AddressList.FirstOrDefault(x => x.AddressFamily == AddressFamily.InterNetwork && !IPAddress.IsLoopback(x));
    }

    /// <summary>
    /// Read only by GetPort.
    /// </summary>
    private const string PORT_FILE_PATH = "/etc/apache2/sites-available/001-default.conf";

    public static string? GetHostNameIp()
    {
        if (Types.Docker.IsInDocker)
        {
            const string cmd_all = "sshcmd \"ip a | grep -Eo 'inet (addr:)?([0-9]*\\.){3}[0-9]*' | grep -Eo '([0-9]*\\.){3}[0-9]*' | grep -v '127.0.0.1'\"";
            const string cmd_network = "sshcmd \"sudo docker network inspect quasavo-net | grep -Eo '(addr:)?([0-9]*\\.){3}[0-9]*'\"";
            const string cmd_bridge = "sshcmd \"sudo docker network inspect bridge | grep -Eo '(addr:)?([0-9]*\\.){3}[0-9]*'\"";
                
            // Each lookup throws on stderr output, so one failing command aborts the whole result.
            var ipAll = TryGetIPsBash(cmd_all);
            var ipNetwork = TryGetIPsBash(cmd_network);
            var ipBridge = TryGetIPsBash(cmd_bridge);
                
            // Addresses that belong to the quasavo-net and bridge Docker networks are removed,
            // which leaves the host's own interface addresses.
            ipAll = ipAll.Except(ipNetwork).Except(ipBridge).ToArray();

            // Null when every listed address was also a Docker network address.
            return ipAll.FirstOrDefault();
        }

        return GetLocalIPv4Address()?.ToString();
    }

    private static string[] TryGetIPsBash(string command)
    {
        var result = ProcessUtils.Bash.Execute(command);

        if (!string.IsNullOrEmpty(result.Error))
        {
            _log.Error($"Error by executing '{command}': {result.Error}");
            throw new Exceptions.VallalinBadRequestException(result.Error);
        }
            
        _log.Debug($"result: {result.Standard}");

        // Each output line becomes one entry; output ending in a newline also yields a trailing
        // empty entry.
        return result.Standard.Split("\n");
    }

    /// <summary>
    /// Читает на диске порт http, на котором слушает апач 
    /// </summary>
    public static async Task<int?> GetPort()
    {
        // Stays null when the file is missing or empty, or its first line does not parse.
        int? result = null;

        if (File.Exists(PORT_FILE_PATH))
        {
            var lines = await File.ReadAllLinesAsync(PORT_FILE_PATH).ConfigureAwait(false);

            if (lines.Length != 0)
            {
                var str = lines[0].Trim();
                var parts = str.Split(" ");

                // Only the first line counts, and it must split on single spaces into exactly two
                // parts. For example "Listen 8080" gives 8080, while "<VirtualHost *:80>" splits
                // in two but "*:80>" fails to parse, giving null.
                if (parts.Length == 2)
                {
                    if (int.TryParse(parts[1], out var port))
                    {
                        result = port;
                    }
                }
            }
        }

        return result;
    }
}
