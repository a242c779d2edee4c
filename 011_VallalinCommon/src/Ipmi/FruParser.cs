/*
 * Reads name/value pairs from line-oriented text of the form "Name : value" into a dictionary.
 * Lines without that shape are skipped.
 */
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;

namespace Vallalin.Common.Ipmi
{
    public class FruParser
    {
        /// <summary>
        /// The name is letters and spaces before the first colon, and the value is the rest of the
        /// line, so "Product Name : X1 : b" gives "Product Name" and "X1 : b".
        /// </summary>
        private static readonly Regex AttrPattern = new Regex(@"^\s*(?<n>[a-zA-z ]+)\s*:\s*(?<v>.*)$");

        public static Dictionary<string, string> ParseSimpleAttributes(string fruText)
        {
            var res = new Dictionary<string, string>();
            var normalizedLines = fruText.Replace("\r", string.Empty);
            var lines = Regex.Split(normalizedLines, "\n");
            foreach (var l in lines)
            {
                var attrMatchCollection = AttrPattern.Matches(l);
                if (attrMatchCollection.Count > 0)
                {
                    var attrMatch = attrMatchCollection[0];
                    var attrName = attrMatch.Groups["n"].Value.Trim();
                    var attrValue = attrMatch.Groups["v"].Value.Trim();
                    // A repeated name overwrites the earlier value, so the last occurrence wins.
                    res[attrName] = attrValue;
                }
            }

            return res;
        }
    }
}
