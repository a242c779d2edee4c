/*
 * Appends firmware update logs to text files in a given directory, creating the directory first if
 * needed. Result entries get a local-time stamp and go to results.txt. Raw command output goes to
 * command_output.txt without a stamp. Both methods return the append Task, so I/O errors surface
 * only when that Task is awaited.
 */
using System;
using System.Globalization;
using System.IO;
using System.Threading.Tasks;
using Vallalin.Common.IO;

namespace Vallalin.Common.FirmwareUpdate
{
    public static class FirmwareUpdateResultLogger
    {
        private const string RESULTS_FILE_NAME = "results.txt";

        public static readonly string COMMAND_OUTPUT_FILE_NAME = "command_output.txt";

        public static Task LogResult(string directory, string logEntry)
        {
            DirectoryEx.CreateIfNotExists(directory);
            // Uses local time in day.month.year hour:minute:second form, with the invariant
            // culture so the format does not depend on machine settings.
            string log = $"{DateTime.Now.ToString("dd.MM.yyyy HH:mm:ss", CultureInfo.InvariantCulture)} {logEntry}";
            return File.AppendAllLinesAsync(Path.Combine(directory, RESULTS_FILE_NAME), new[] { log });
        }
        public static Task LogOutput(string directory, string output)
        {
            DirectoryEx.CreateIfNotExists(directory);
            // The output is written as one entry followed by a line break; any line breaks inside
            // it are kept as they are.
            return File.AppendAllLinesAsync(Path.Combine(directory, COMMAND_OUTPUT_FILE_NAME), new[] { output });
        }
    }
}
