/*
 * Fills named placeholders in a command template from a dictionary. ApplyTextParams rewrites named
 * placeholders as positional ones and runs String.Format, so format specifiers work.
 * ApplyStubTextParams substitutes plain {key} text first and calls ApplyTextParams only when a key
 * still appears followed by a colon or comma.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Vallalin.Common.Ipmi
{
    public static class CommandParser
    {
        public static string ApplyTextParams(string cmd, Dictionary<string, object> parameters)
        {
            if (string.IsNullOrWhiteSpace(cmd) || parameters.Count == 0) return cmd;
            {
                var res = cmd;
                int index = 0;
                var values = new List<object>();
                foreach (var key in parameters.Keys)
                {
                    // Keys get indexes in dictionary order: with cmd=10 first and host="h" second,
                    // "raw {cmd:X2} {host}" becomes "raw {0:X2} {1}" and formats to "raw 0A h". A
                    // braced name that is not a key is left for String.Format, which then throws
                    // FormatException.
                    res = res
                        .Replace("{" + key + "}", "{" + index + "}")
                        .Replace("{" + key + ",", "{" + index + ",")
                        .Replace("{" + key + ":", "{" + index + ":");
                    values.Add(parameters[key]);
                    ++index;
                }

                res = String.Format(res, values.ToArray());
                return res;
            }
        }

        public static string ApplyStubTextParams(string cmd, Dictionary<string, object> parameters)
        {
            if (string.IsNullOrWhiteSpace(cmd)) return cmd;
            {
                foreach (var kvp in parameters.Where(x => x.Value != null))
                {
                    cmd = cmd.Replace("{" + kvp.Key + "}", kvp.Value.ToString());
                }

                var noExtendedParams = false;
                foreach (var kvp in parameters)
                {
                    // After the first loop no plain {key} of a non-null value is left, so a key
                    // still followed by a colon or comma marks a format or alignment placeholder.
                    if (cmd.Contains(kvp.Key + ":") || cmd.Contains(kvp.Key + ","))
                    {
                        noExtendedParams = true;
                        break;
                    }
                }

                if (noExtendedParams)
                {
                    cmd = ApplyTextParams(cmd, parameters);
                }

                return cmd;
            }
        }
    }
}
