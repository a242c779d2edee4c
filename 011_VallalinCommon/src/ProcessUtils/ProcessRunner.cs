/*
 * Runs external processes and collects their output and exit code. The command-line overload
 * splits off the file name and passes the rest to the file-name overload. All overloads redirect
 * both output streams, wait for exit, and build a ProcessRunResult. GetOutput decides which
 * stream's text is returned; ProcessRunnerEx overrides it to return both.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using log4net;

namespace Vallalin.Common.ProcessUtils;

public class ProcessRunner : IProcessRunner
{
    readonly ILog _log = LogManager.GetLogger(typeof(ProcessRunner));

    public ProcessRunResult RunProcess(string filename, string args,
        IReadOnlyDictionary<string, string> environment = null)
    {
        // Kept only for the log messages.
        var executionCommand = filename + " " + args;

        using var process = new Process();

        process.StartInfo.FileName = filename;
        process.StartInfo.Arguments = args;
        process.StartInfo.CreateNoWindow = true;
        process.StartInfo.UseShellExecute = false;

        process.StartInfo.RedirectStandardOutput = true;
        process.StartInfo.RedirectStandardError = true;

        if (environment != null)
        {
            foreach (var kv in environment)
            {
                // Each entry is set on top of the inherited environment, replacing any variable of
                // the same name.
                process.StartInfo.Environment[kv.Key] = kv.Value;
            }
        }

        try
        {
            // A failed start is logged with the command and rethrown, so the caller still gets the
            // exception.
            if (!process.Start())
            {
                throw new ApplicationException("unable to run: " + executionCommand);
            }
        }
        catch (Exception e)
        {
            _log.Error($"Error during execution the following command: '{executionCommand}'.{Environment.NewLine}{e}");
            throw;
        }

        // Output is read before WaitForExit; waiting first could block forever once a full pipe
        // stalls the child.
        var output = GetOutput(process);
        process.WaitForExit();
        
        // Logged at Warn level on every run, including exit code 0.
        _log.Warn($"Exit code for {executionCommand} is {process.ExitCode}");

        return new ProcessRunResult(output, process.ExitCode);
    }

    public ProcessRunResult RunProcess(string command,
        IReadOnlyDictionary<string, string> environment = null)
    {
        // The command is split on single spaces with no quote handling; for example "ls -la /tmp"
        // gives file "ls" and arguments "-la /tmp", and an argument holding spaces would be split.
        var args = command.Trim().Split(" ").ToList();

        if (!args.Any())
            throw new ApplicationException("no command to run");

        string filename = args[0], arguments = "";
        args.RemoveAt(0);

        if (args.Any())
        {
            arguments = string.Join(' ', args);
        }

        return RunProcess(filename, arguments, environment);
    }

    /// <summary>
    /// Runs filename with each item of argumentList as one whole argument, so a value holding
    /// spaces or quotes can neither split nor add arguments.
    /// </summary>
    public ProcessRunResult RunProcess(string filename, IEnumerable<string> argumentList)
    {
        // Process.Start with UseShellExecute false returns a process or throws, so the null check
        // is left out.
        using var process = Process.Start(new ProcessStartInfo(filename, argumentList)
        {
            CreateNoWindow = true, UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true
        })!;
        var output = GetOutput(process);
        process.WaitForExit();
        return new ProcessRunResult(output, process.ExitCode);
    }

    protected virtual string GetOutput(Process process)
    {
        // stderr is read in the background while stdout is read here, so neither pipe can fill and
        // stall the child.
        var errorTask = process.StandardError.ReadToEndAsync();
        var output = process.StandardOutput.ReadToEnd();
        var error = errorTask.Result;
        // stderr is returned only when stdout is empty; any stdout text hides the error text.
        if (string.IsNullOrEmpty(output))
            output = error;
        return output;
    }
}
