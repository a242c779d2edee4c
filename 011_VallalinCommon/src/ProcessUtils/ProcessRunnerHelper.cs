/*
 * Splits command lines into their parts for starting processes.
 */
using System;
using System.Linq;
using System.Text.RegularExpressions;
using Vallalin.Common.Exceptions;

namespace Vallalin.Common.ProcessUtils
{
    public static class ProcessRunnerHelper
    {
        public static void ExtractFilenameAndArgs(string command, out string fileName, out string args)
        {
            // Splits on single spaces, so runs of spaces leave empty items; rejoining them
            // restores the spacing, and "ping  -c 1" gives "ping" with args " -c 1".
            var cmdSplittedFiltered = command.Trim().Split(" ").ToList();
            if (!cmdSplittedFiltered.Any())
                throw new ApplicationException("no command to run");
            fileName = cmdSplittedFiltered[0];
            args = "";
            cmdSplittedFiltered.RemoveAt(0);
            if (cmdSplittedFiltered.Any())
            {
                args = string.Join(' ', cmdSplittedFiltered);
            }
        }

        public static string[] ParseStringAsCli(string cliArgsAsSingleString)
        {
            // Each token is either a double-quoted run, matched lazily up to the next quote, or a
            // run of non-spaces, with quotes trimmed, so a "b c" d gives a, b c, d.
            var list = Regex.Matches(cliArgsAsSingleString, @"[\""].+?[\""]|[^ ]+")
                .Select(m => m.Value.Trim('"')).ToArray();
            return list;
        }
    }
}
