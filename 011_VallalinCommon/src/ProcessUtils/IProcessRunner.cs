/*
 * Runs a process and returns its output and exit code, from a file name plus argument string or
 * from one command line, with optional environment variable overrides.
 */
namespace Vallalin.Common.ProcessUtils;

using System.Collections.Generic;

public interface IProcessRunner
{
    ProcessRunResult RunProcess(
        string filename, string args, IReadOnlyDictionary<string, string> environment = null);

    ProcessRunResult RunProcess(string command, IReadOnlyDictionary<string, string> environment = null);
}
