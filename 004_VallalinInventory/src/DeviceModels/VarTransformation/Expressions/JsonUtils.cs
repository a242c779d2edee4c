/*
 * Reads values out of Newtonsoft.Json tokens: a string attribute, "{name}" placeholders filled
 * from an object's properties, an integer stored as text, and a JSONPath query. Two helpers take a
 * token sequence and use only its first element, which must be a JObject. Each public helper
 * returns null when its input is not the expected token type.
 */
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;

namespace Vallalin.Inventory.DeviceModels.VarTransformation.Expressions
{
    public class JsonUtils
    {
        public string GetStringAttribute(object jNode, string attrName)
        {
            var obj = jNode as JObject;
            if (obj == null)
                return null;

            string res = obj[attrName].Value<string>();
            return res;
        }

        /// <summary>
        /// The first element is taken before placeholders are looked for, so the sequence must be
        /// non-empty even when the format has none. Example: "{Name} ({Id})" with
        /// {"Name":"sw1","Id":"7"} gives "sw1 (7)".
        /// </summary>
        public string FormatStringFromJsonValues(object jNode, string format)
        {
            var nodes = jNode as IEnumerable<JToken>;
            if (nodes == null)
                return null;

            var obj = (JObject)nodes.First();

            var varNames = GetVarNames(format);
            if (varNames == null || varNames.Length == 0) return format;

            string res = format;
            foreach(var varName in varNames)
            {
                res = res.Replace("{" + varName + "}", obj[varName].Value<string>());
            }

            return res;
        }

        /// <summary>
        /// A missing property and non-integer text both give null; for example "42" gives 42, while
        /// "4.2" gives null.
        /// </summary>
        public int? GetStringValueFromJsonAsInteger(object jNode, string valueName)
        {
            var nodes = jNode as IEnumerable<JToken>;
            if (nodes == null)
                return default(int?);

            var obj = (JObject)nodes.First();

            string res = obj[valueName]?.Value<string>();
            int r;
            if (int.TryParse(res, out r))
            {
                return r;
            }
            return default(int?);
        }


        /// <summary>
        /// The non-greedy match makes "{a}-{b}" yield "a" and "b" rather than one long span. A
        /// repeated name appears twice, which is harmless because Replace already substitutes every
        /// occurrence.
        /// </summary>
        private static string[] GetVarNames(string format)
        {
            string expr = @"\{(.*?)\}";
            MatchCollection matcher = Regex.Matches(format, expr);

            var names = matcher.Select(x => x.Value.Trim('{', '}')).ToArray();

            return names;
        }

        /// <summary>
        /// The query runs against the node's first child, not the node itself, and the matches are
        /// collected into an array.
        /// </summary>
        public IEnumerable<JToken> JsonPath(object jNode, string jpath)
        {
            JToken jt = jNode as JToken;
            if (jt == null)
                return null;

            var res = jt.First.SelectTokens(jpath).ToArray();
            return res;
        }

    }
}
