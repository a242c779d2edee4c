/*
 * Holds a shell command's output: stdout in Standard and stderr in Error.
 */
namespace Vallalin.Common.ProcessUtils;

public class BashOutput
{
    public string Standard;
    public string Error;
}
