/*
 * Stores and replays shell command output as files so that commands can be stubbed. ReadData and
 * SaveData both normalize the command, preferring stubCommand over rawCommand. They then resolve a
 * shell folder, either per host or in the shared stub folder, ensure it exists and map the command
 * to a .data file inside it. Saving is allowed only in CollectStubData mode.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using Vallalin.Common.Stubs;
using Vallalin.Common.Types;
using log4net;

namespace Vallalin.Common.Shell
{
    public class ShellStubsService
    {
        private StubProperties stubProperties;
        private readonly StubService _stubService;
        private ILog _log = LogManager.GetLogger(typeof(ShellStubsService));
        
        public ShellStubsService(StubProperties stubProps, StubService stubService)
        {
            stubProperties = stubProps;
            _stubService = stubService;
        }

        public string ReadData(string rawCommand, string stubCommand = null, HostInfo hostInfo = null)
        {
            var normalizeCmd = NormalizeCommand(stubCommand ?? rawCommand);
            
            var stubFolder = EnsureStubFolder(hostInfo);
            var filename = MakeFilename(stubFolder, normalizeCmd);
            if (!File.Exists(filename))
            {
                // A missing stub is logged and read as empty output rather than thrown, so callers
                // see the same result as from a command that printed nothing.
                _log.Error("Stub data missing for command: " + (stubCommand ?? rawCommand));
                return "";
            }

            return File.ReadAllText(filename);
        }

        public void SaveData(string rawCommand, string shellOutput, string stubCommand = null, HostInfo hostInfo = null)
        {
            var cmd = NormalizeCommand(stubCommand ?? rawCommand);
            // The mode check runs before the folder is resolved, so a refused save creates
            // nothing.
            if (stubProperties.Mode != StubMode.CollectStubData)
                throw new ApplicationException("Unable to save shell stub '" + cmd + "' because current stub Mode" +
                                               " doesn't allow it.");

            var stubFolder = EnsureStubFolder(hostInfo);
            // WriteAllText replaces any earlier capture for the same normalized command.
            File.WriteAllText(MakeFilename(stubFolder, cmd), shellOutput);
        }

        /// <summary>
        /// The normalized command text becomes the file name with directory separators replaced
        /// by '_', so the file name keeps its spaces and other argument characters.
        /// </summary>
        private string MakeFilename(string folder, string command)
        {
            // Example: "cat /proc/cpuinfo" becomes "cat _proc_cpuinfo.data" on Linux.
            var name = command.Replace(Path.DirectorySeparatorChar, '_').Replace(Path.AltDirectorySeparatorChar, '_');
            return Path.Combine(folder, name + ".data");
        }

        private string EnsureStubFolder(HostInfo hostInfo)
        {
            // With a host, stubs are kept per host under the StubService folder. Without one, they
            // all go under the shared StubFolder.
            string folder = hostInfo != null
                ? Path.Combine(_stubService.GetFolder(hostInfo), "shell")
                : Path.Combine(stubProperties.StubFolder, "shell");
            StubService.EnsureStubFolder(folder);
            return folder;
        }

        public static string NormalizeCommand(string cmd)
        {
            // Splits on single spaces, so repeated spaces produce empty arguments that are
            // rejoined as they were. A null cmd throws at Trim.
            var args = cmd.Trim().Split(" ").ToList();
            var fullCommandName = args.First();
            // Only the first token loses its directory path, split on the platform separator. For
            // example, "/usr/bin/ipmitool sdr list" becomes "ipmitool sdr list" on Linux, and the
            // arguments stay unchanged.
            var commandName = fullCommandName.Split(Path.DirectorySeparatorChar).Last();

            var builder = new StringBuilder();
            builder.Append(commandName);

            var argsSb = new StringBuilder();
            if (args.Count > 1)
            {
                builder.Append(" ");
                for (int i = 1; i < args.Count; i++)
                {
                    argsSb.Append(args[i]);
                    if (i < args.Count-1)
                    {
                        argsSb.Append(" ");
                    }
                }
                builder.Append(argsSb);
            }
            
            return builder.ToString();
        }
    }
}
