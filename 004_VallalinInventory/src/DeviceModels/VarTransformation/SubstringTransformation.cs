/*
 * Extracts part of a variable's value with a regular expression from configuration, keeping the
 * first capture group of the first match.
 */
using Vallalin.Common.Profile;
using Newtonsoft.Json.Linq;
using System;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading.Tasks;

namespace Vallalin.Inventory.DeviceModels.VarTransformation
{
    public class SubstringTransformation : ISourceTransform
    {
        private Regex Expression;

        public static SubstringTransformation Parse(JObject config)
        {
            SubstringTransformation t = new SubstringTransformation();

            // Without a "regex" key, null is returned and no transform is built. An invalid
            // pattern throws here, at configuration time, rather than when values arrive.
            if (!config.ContainsKey("regex")) return null;
            string sRegEx = config["regex"].Value<string>();

            t.Expression = new Regex(sRegEx);
            return t;
        }

        public ValueTask<ReceivedData> Transform(ReceivedData orig, TransformContext context)
        {
            // Only SOURCE mode is handled; a status transform of this type throws.
            if (context.Mode != TransformMode.SOURCE) throw new NotImplementedException();
            if (orig.Value == null) return new ValueTask<ReceivedData>(orig.Clone());

            ReceivedData result = orig.Clone();

            var value = orig?.Value;
            // A JToken array, such as JsonUtils.JsonPath returns, is reduced to its first token
            // before matching.
            if (value is JToken[]) value = ((JToken[])value).First();
            var m = Expression.Match(value.ToString());

            // Value is cleared first, so a failed match or a pattern with no capture group yields
            // null rather than the original. Example: "v(\d+)" on "fw v12" gives "12".
            result.Value = null;

            if (!m.Success || m.Groups.Count < 2)
                return new ValueTask<ReceivedData>(result);

            result.Value = m.Groups[1].Value;
            return new ValueTask<ReceivedData>(result);
        }
    }
}
