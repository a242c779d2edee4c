/*
 * Logs in to a device's JSON API and either has a new system dump generated over SSH or takes the
 * name of the last one. It then downloads that file to standard output, the temp folder or a local
 * file. Run prints the value its handler returns, and RunApi hands the same value back to code
 * that calls it directly. That value is the temp file path, or an empty string for the other two
 * destinations.
 */
using torderio.Options;
using Vallalin.Common.Mellanox;
using System;
using System.IO;
using System.Linq;

namespace torderio
{
    public class MlnxSysDump
    {
        public static int Run(OptionsMLNXSYSDUMP opts)
        {
            return ExecuteRun<int>(opts, (tmpFile) => { Console.Write(tmpFile); return 0; });
        }

        public static string RunApi(OptionsMLNXSYSDUMP opts)
        {
            return ExecuteRun<string>(opts, (tmpFile) => tmpFile);
        }

        private static T ExecuteRun<T>(OptionsMLNXSYSDUMP opts, Func<string, T> processResult)
        {
            // When the dump bytes go to stdout or only a path is wanted, progress messages are
            // suppressed so the output holds nothing else.
            var useOutValue = opts.useStdOut || opts.useTempFile;
            var addr = opts.Host;
            // Any port given in Host is dropped, and Port is put in its place when it is above
            // zero: "host:8443" with Port 443 gives "host:443", and with Port 0 just "host".
            if (addr.Contains(':')) addr = addr.Split(':').First();
            if (opts.Port > 0)
                addr = $"{addr}:{opts.Port}";

            if (!useOutValue) Console.WriteLine("Log in");
            var client = new MellanoxJsonApiClient(addr, opts.Protocol, false);
            client.Login(opts.Username, opts.Password);

            string sysdumpFile = null;
            if (!opts.SkipDumpGeneration)
            {
                if (!useOutValue) Console.WriteLine("Generate sysdump");
                // Dump generation gets Host as given, port included, together with SshPort, not
                // the rebuilt addr.
                sysdumpFile = client.GenerateSysDumpSsh(opts.Host, opts.Username, opts.Password, opts.SshPort);
            }
            else
            {
                if (!useOutValue) Console.WriteLine("Skip sysdump generation");
                sysdumpFile = client.GetLastSysDumpFileName();
            }

            if(!useOutValue)Console.WriteLine("Found " + sysdumpFile);

            // useStdOut is tested first, so it wins when both output flags are set; the using
            // block closes stdout only after the download finishes.
            if (opts.useStdOut)
            {
                using (var stdout = Console.OpenStandardOutput())
                {
                    client.DownloadDumpFile(sysdumpFile, stdout);
                }
                return processResult.Invoke(string.Empty);
            }
            else if (opts.useTempFile)
            {
                var destinationFile = Path.Combine(Path.GetTempPath(), Path.GetFileName(sysdumpFile));
                client.DownloadDumpFile(sysdumpFile, destinationFile);
                return processResult.Invoke(destinationFile);
            }
            else
            {
                // Here useOutValue is always false, so the progress lines below always print.
                var destinationFile = opts.OutFileName ?? Path.GetFileName(sysdumpFile);
                if (!useOutValue) Console.WriteLine("Save to " + destinationFile);
                client.DownloadDumpFile(sysdumpFile, destinationFile);
                if (!useOutValue) Console.WriteLine("Finish");
                return processResult.Invoke(string.Empty);
            }
        }
    }
}
