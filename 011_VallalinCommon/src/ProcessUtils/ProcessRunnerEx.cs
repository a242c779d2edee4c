namespace Vallalin.Common.ProcessUtils;

using System.Diagnostics;

public class ProcessRunnerEx : ProcessRunner, IProcessRunnerEx
{
    protected override string GetOutput(Process process)
    {
        // Returns stdout followed by stderr; stderr is read alongside stdout, so a child that
        // writes a lot to stderr cannot block this read.
        var errorTask = process.StandardError.ReadToEndAsync();
        return process.StandardOutput.ReadToEnd()
               + errorTask.Result;
    }
}
