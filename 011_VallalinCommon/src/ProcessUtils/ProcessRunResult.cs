/*
 * Pairs a process's captured output text with its exit code.
 */
namespace Vallalin.Common.ProcessUtils;

public class ProcessRunResult
{
    public ProcessRunResult(string output, int exitCode)
    {
        Output = output;
        ExitCode = exitCode;
    }

    public string Output { get; }
    public int ExitCode { get; }
}
