/*
 * Runs a command as a process with optional environment variables.
 */
using System.Collections.Generic;

namespace Vallalin.Common.ProcessUtils;

public interface IProcessRunner
{
    ProcessRunResult RunProcess( string command, IReadOnlyDictionary<string, string> environment = null );
}
