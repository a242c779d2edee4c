/*
 * Gets the machine id by reading /etc/machine-id through Bash, via sshcmd when in Docker, and
 * trims the output.
 */
using Vallalin.Common.ProcessUtils;

namespace Vallalin.Common.Types;

internal class MachineIdProvider : IMachineIdProvider
{
    public string Get()
    {
        var result = Docker.IsInDocker ? Bash.Execute("sshcmd \"cat /etc/machine-id\"") : Bash.Execute("cat /etc/machine-id");
        return result.Standard.Trim();
    }
}
