using System.Diagnostics;

namespace Vallalin.Common.ProcessUtils;

public static class Bash
{
    /// <summary>
    /// Runs the command through bash -c; only double quotes are escaped, so any other shell syntax
    /// in cmd is still interpreted by the shell.
    /// </summary>
    public static BashOutput Execute(string cmd) 
    {
        var escapedArgs = cmd.Replace("\"", "\\\"");
    
        using var process = new Process()
        {
            StartInfo = new ProcessStartInfo
            {
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                UseShellExecute = false,
                CreateNoWindow = true,
                WindowStyle = ProcessWindowStyle.Hidden,
                FileName = "/bin/bash",
                Arguments = $"-c \"{escapedArgs}\""
            }
        };
        process.Start();
        
        // Standard output is read to the end before WaitForExit so the process cannot block on a
        // full output pipe.
        var errorTask = process.StandardError.ReadToEndAsync();
        var output = new BashOutput {Standard = process.StandardOutput.ReadToEnd()};
        var error = errorTask.Result;
        // Standard error is drained alongside stdout but kept only when stdout is empty, so Error
        // stays null whenever there is any normal output.
        if (string.IsNullOrEmpty(output.Standard))
        {
            output.Error = error;    
        }
        process.WaitForExit();
        return output;
    }
}
