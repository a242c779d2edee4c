/*
 * Runs a shell command, optionally for a host, with flags for cache use, stub use, a stub command
 * and extended logging.
 */
using Vallalin.Common.Enums;
using Vallalin.Common.Profile;
using Vallalin.Common.Types;

namespace Vallalin.Common.Shell
{
    public interface IShellRunner
    {
        ShellRunResult Execute( string command, bool ignoreCache, string stubCommand = null, HostInfo hostInfo = null, bool extendedLogging = false, bool canUseStubs = true );
    }
}
