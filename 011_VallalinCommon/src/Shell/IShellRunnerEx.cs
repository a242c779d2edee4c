using Vallalin.Common.Types;

namespace Vallalin.Common.Shell
{
    /// <summary>
    /// A shell runner whose output is stdout followed by stderr.
    /// </summary>
    public interface IShellRunnerEx : IShellRunner
    {
        ShellRunResult Execute(string command, bool outputToLogger, string commandResultLogsFileName, HostInfo hostInfo, bool wait);
    }
}
