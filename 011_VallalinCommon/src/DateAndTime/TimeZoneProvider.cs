/*
 * Reads the host's available time zones and its current zone by running timedatectl through Bash
 * and parsing the standard output. When Docker reports that the code runs in a container, the
 * command is passed quoted to sshcmd instead of being run directly. Both methods split the output
 * on Environment.NewLine.
 */
using System;
using System.Linq;
using Vallalin.Common.ProcessUtils;
using Vallalin.Common.Types;

namespace Vallalin.Common.DateAndTime
{
    public static class TimeZoneProvider
    {
        public static string[] GetTimeZones()
        {
            BashOutput output = Docker.IsInDocker ? Bash.Execute("sshcmd \"timedatectl list-timezones\"") : Bash.Execute("timedatectl list-timezones");
            // Blank and whitespace-only lines, such as the trailing newline, are dropped, so empty
            // output gives an empty array.
            var answer = output.Standard
                .Split(Environment.NewLine)
                .Where(x => !string.IsNullOrWhiteSpace(x)).ToArray();
            
            return answer;
        }

        public static string GetCurrentTimeZone()
        {
            BashOutput output = Docker.IsInDocker ? Bash.Execute("sshcmd \"timedatectl\"") : Bash.Execute("timedatectl");
            string[] lines = output.Standard.Split(Environment.NewLine);

            // First throws InvalidOperationException when no line starts with "Time zone:".
            string linesWithTimeZone = lines.First(x => x.Trim().StartsWith("Time zone:"));
            
            // Takes the text after the first colon, e.g. "Time zone: Europe/Moscow (MSK, +0300)"
            // gives "Europe/Moscow (MSK, +0300)", and the next step keeps only "Europe/Moscow".
            string timeZone = linesWithTimeZone.Trim().Split(":")[1].TrimStart();
            string answer = timeZone.Split(" ").First();
            // Etc/UTC, compared case-insensitively, is reported as plain "UTC".
            if (string.Equals(answer, "Etc/UTC", StringComparison.InvariantCultureIgnoreCase))
            {
                answer = "UTC";
            }
            
            return answer;
        }
    }
}
