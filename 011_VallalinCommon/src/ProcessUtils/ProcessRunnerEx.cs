namespace Vallalin.Common.ProcessUtils;

using System.Diagnostics;

public class ProcessRunnerEx : ProcessRunner, IProcessRunnerEx
{
    protected override string GetOutput(Process process)
    {
        // Returns stdout followed by stderr; stdout is read fully first, so a child that writes a
        // lot to stderr can block this read.
        return process.StandardOutput.ReadToEnd()
               + process.StandardError.ReadToEnd();
    }
}
