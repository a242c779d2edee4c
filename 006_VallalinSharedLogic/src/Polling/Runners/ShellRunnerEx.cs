using Vallalin.Common.ProcessUtils;
using Vallalin.Common.Shell;
using Vallalin.Common.Stubs;

namespace Vallalin.SharedLogic.Polling.Runners
{
    /// <summary>
    /// Adds no behaviour of its own; exposes ShellRunner through IShellRunnerEx.
    /// </summary>
    class ShellRunnerEx : ShellRunner, IShellRunnerEx
    {
        public ShellRunnerEx(StubProperties stubProperties, ShellStubsService shellStubService, IProcessRunnerEx processRunner) : base(stubProperties, shellStubService, processRunner)
        {
        }
    }
}
