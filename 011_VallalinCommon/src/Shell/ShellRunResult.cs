/*
 * Immutable result of a shell run: its output text and exit code. The one-argument constructor
 * sets the exit code to 0.
 */
namespace Vallalin.Common.Shell
{
    public class ShellRunResult
    {
        public ShellRunResult(string output) : this(output, 0)
        {
        }

        public ShellRunResult(string output, int exitCode)
        {
            Output = output;
            ExitCode = exitCode;
        }

        public string Output { get; }
        public int ExitCode { get; }

    }
}
