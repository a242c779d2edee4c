/*
 * Runs a shell command for the tool's handlers, or replays or records its output through stub
 * files, as chosen by the options' StubMode. In live mode the command text is split into a program
 * and its arguments and run as a process. In USE_STUBS no process runs and the output comes from a
 * file named after the masked command. SAVE_TO_STUBS runs the command live and then writes its
 * output to that same file. Two helpers turn ASCII bytes into an int and wrap one value as a
 * JSON-like object for a caller-supplied result handler.
 */
using Vallalin.Common.Stubs;
using log4net;
using System;
using System.Linq;
using System.Text;

namespace torderio
{
    public class CommandBase
    {
        private static ILog _log = LogManager.GetLogger(typeof(CommandBase));

        /// <summary>
        /// Returns the command's standard output, or an empty string when a needed stub file is
        /// absent. Because the masked command names the stub file, a live run and a stub run of the
        /// same command meet on one file name.
        /// </summary>
        public static string RunCommand(Options.OptionsBase options, string command)
        {
            string retVal = "";

            if (options.StubMode == StubMode.USE_STUBS)
            {
                string fileName = GetDataFileName(options, command);
                if (!System.IO.File.Exists(fileName))
                {
                    // A missing stub is logged and gives empty output rather than an exception,
                    // and callers such as Execute3450A2RAM pass empty text on unchanged.
                    _log.Error("Stub data missing for command: " + command);
                    retVal = "";
                }
                else
                {
                    retVal = System.IO.File.ReadAllText(fileName);
                }
            }
            else
            {
                // The host, login and password go to the process as whole arguments, whatever
                // they hold, where MaskCredentials finds them.
                var args = MaskCredentials(options, command)
                    .Split(' ', StringSplitOptions.RemoveEmptyEntries)
                    .Select(x => x == "{IP}" ? options.Host : x == "{LOGIN}" ? options.Username : x == "{PASS}" ? options.Password : x).ToList();
                // args[0] is the program to start and the rest are its arguments; only the Output
                // of the finished process is kept.
                retVal = new Vallalin.Common.ProcessUtils.ProcessRunner().RunProcess(args[0], args.Skip(1)).Output;
            }

            // SAVE_TO_STUBS never skips the live run above, so the file written here holds real
            // output that a later USE_STUBS run reads back under the same name.
            if (options.StubMode == StubMode.SAVE_TO_STUBS)
            {
                string fileName = GetDataFileName(options, command);
                System.IO.File.WriteAllText(fileName, retVal);
            }

            return retVal;
        }

        private static string GetDataFileName(Options.OptionsBase options, string command)
        {
            var folder = Vallalin.Common.Stubs.StubService.EnsureStubFolder(options.StubFolderPath, options.HostType, options.ModelName, options.Host, "shell");

            // Naming the file from the masked command keeps the password out of the file name, and
            // runs with different passwords map to the same stub.
            var commandMasked = MaskCredentials(options, command);
            return Vallalin.Common.Stubs.StubService.MakeFilename(folder, commandMasked);
        }

        /// <summary>
        /// Masking only happens when the command holds this exact sequence with single spaces;
        /// otherwise the text comes back unchanged, and RunCommand then splits the raw values on
        /// spaces like any other text.
        /// </summary>
        private static string MaskCredentials(Options.OptionsBase options, string command) =>
            command.Replace($"-H {options.Host} -U {options.Username} -P {options.Password}", "-H {IP} -U {LOGIN} -P {PASS}");

        /// <summary>
        /// Parses the text from HexUtils.BytesToAsciiString as a decimal int; empty text or a parse
        /// failure gives 0, and the failure is logged.
        /// </summary>
        public static int BytesToInt(byte[] bytes)
        {
            int result = 0;
            var hexUtils = new Vallalin.Common.Utils.HexUtils();
            string resultHex = hexUtils.BytesToAsciiString(hexUtils.ByteSubarray(bytes, 0, bytes.Length));
            if (!string.IsNullOrEmpty(resultHex))
            {
                try
                {

                    result = Convert.ToInt32(resultHex);
                }
                catch (Exception e)
                {
                    _log.Error("Can't convert to int: '" + resultHex + "'", e);
                }
            }
            return result;
        }

        /// <summary>
        /// For key "count" and int 5 the handler receives {\n  "count": 5\n}; a string or float
        /// value is put in quotes, so 1.5 becomes "1.5".
        /// </summary>
        public static TRes PrintOneFieldLikeJson<TRes, T>(string key, T value, Func<String, TRes> processResult)
        {
            var content = new StringBuilder("{\n");
            content.Append($"  \"{key}\": ");
            if (typeof(T) == typeof(String) || typeof(T) == typeof(float))
            {
                content.Append($"\"{value}\"");
            }
            else if (typeof(T) == typeof(int))
            {
                content.Append($"{value}");
            }
            content.Append("\n}");
            return processResult.Invoke(content.ToString());
        }

    }
}
