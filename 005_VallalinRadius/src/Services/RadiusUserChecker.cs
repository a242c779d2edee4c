/*
 * Verifies a user's credentials by running the radtest tool as a child process against the given
 * server and secret, and reports success when its output contains Received Access-Accept.
 * Arguments go through ProcessStartInfo.ArgumentList, so each value reaches radtest as one
 * argument without shell parsing. A separate command string with the password and secret masked is
 * used only for log messages. On Windows no process is started and the result is true.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Runtime.InteropServices;
using Vallalin.Radius.Config;
using Vallalin.Radius.Exceptions;
using Vallalin.Radius.Protocol;
using log4net;

namespace Vallalin.Radius.Services
{
    internal class RadiusUserChecker : IRadiusUserChecker
    {
        private readonly RadiusServerConfiguration _radiusServerConfiguration;
        private readonly ILog _log = LogManager.GetLogger(typeof(RadiusUserChecker));

        public RadiusUserChecker(RadiusServerConfiguration radiusServerConfiguration)
        {
            _radiusServerConfiguration = radiusServerConfiguration;
        }
        
        public bool Check(string username, string password, RadiusServerAddress serverAddress, string secret)
        {
            if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
            {
                return true;
            }
            
            // Log-only text: the password and secret appear as *** so that this string does not
            // carry them into the log.
            var cmd = $"radtest {username} *** {serverAddress.Ip}:{serverAddress.Port} 10 ***";
            using (var process = new Process())
            {
                try
                {
                    var spl = new List<string>
                    {
                        "radtest",
                        username ?? string.Empty,
                        password ?? string.Empty,
                        $"{serverAddress.Ip}:{serverAddress.Port}",
                        "10",
                        secret ?? string.Empty
                    };
                    if (!spl.Any()) throw new ApplicationException("no command to run");
                    process.StartInfo.FileName = spl.First();
                    process.StartInfo.CreateNoWindow = true;
                    process.StartInfo.UseShellExecute = false;
                    process.StartInfo.RedirectStandardOutput = true;
                    process.StartInfo.RedirectStandardError = true;
                    // The first item is the program name; removing it leaves only the arguments.
                    spl.RemoveAt(0);
                    foreach (var arg in spl)
                    {
                        process.StartInfo.ArgumentList.Add(arg);
                    }

                    try
                    {
                        if (!process.Start())
                        {
                            throw new ApplicationException("unable to run: " + cmd);
                        }
                    }
                    catch (Exception ex)
                    {
                        _log.Error($"Error during execution the following command: '{cmd}'.{Environment.NewLine}{ex}");
                        throw;
                    }
                    
                    // Output is read before WaitForExit; waiting first could block if radtest
                    // filled a redirected pipe.
                    string output = GetOutput(process);
                    process.WaitForExit();
                    
                    _log.Info($"Exit code for {cmd} is {process.ExitCode}");

                    // The exit code is only logged. The answer depends solely on this text match,
                    // and on failure the full output is logged.
                    var checkResult = output.Contains("Received Access-Accept");
                    if (!checkResult)
                    {
                        _log.Error("radtest command: " + Environment.NewLine + cmd + Environment.NewLine + "radtest echo:" + Environment.NewLine + output);
                    }
                    return checkResult;
                }
                finally
                {
                    process?.Dispose();
                }
            }
        }

        private string GetOutput(Process process)
        {
            // Standard error is drained asynchronously while standard output is read to the end,
            // so neither pipe can fill and stall the child. The error text is returned only when
            // standard output is empty.
            var errorTask = process.StandardError.ReadToEndAsync();
            var output = process.StandardOutput.ReadToEnd();
            var error = errorTask.Result;
            if (string.IsNullOrEmpty(output))
                output = error;
            return output;
        }
    }
}
