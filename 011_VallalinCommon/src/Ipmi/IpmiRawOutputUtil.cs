/*
 * Helpers for raw command output: a validity check on the whole text, and a parser for one numeric
 * token written either as hex with a 0x prefix or as decimal.
 */
using System;
using Vallalin.Common.Extensions;

namespace Vallalin.Common.Ipmi
{
    public class IpmiRawOutputUtil
    {
        public static bool IsOutputValid(string output)
        {
            // Output is invalid when it is blank or when it contains the tool's message about
            // failing to send the raw command.
            var result = !string.IsNullOrWhiteSpace(output) && !output.Contains("Unable to send RAW command");
            return result;
        }
        
        /// <summary>
        /// Returns null for null or empty input and for text that throws FormatException. For
        /// example, "0x1F" takes the hex path and gives 31, while "42" takes the decimal path.
        /// </summary>
        public static int? ParseInteger(string part)
        {
            int? result = 0;
            if (!string.IsNullOrEmpty(part))
            {
                var str = part.TrimEx();
                try
                {
                    if (str.StartsWith("0x", StringComparison.InvariantCulture))
                    {
                        result = Convert.ToInt32(str, 16);
                    }
                    else
                    {
                        result = int.Parse(part);
                    }
                }
                catch (FormatException)
                {
                    return null;
                }
            }
            else
            {
                result = null;
            }

            return result;
        }
    }
}
