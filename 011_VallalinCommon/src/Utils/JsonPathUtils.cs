/*
 * Flattens Json.NET tokens into plain values. Scalar tokens become bool, trimmed string, long,
 * double or DateTime. Arrays and token sequences become their elements' values joined with ", ".
 */
using Newtonsoft.Json.Linq;

namespace Vallalin.Common.Utils;

public class JsonPathUtils
{
    private static object GetTokenValue(JToken token)
    {
        if (token.Type == JTokenType.Array)
            token = ((IEnumerable<JToken>)token).First();
        switch (token.Type)
        {
            case JTokenType.Boolean:
                return token.Value<bool>();
            case JTokenType.String:
                string substr = token.Value<string>().Trim();
                return substr;
            case JTokenType.Integer:
                return token.Value<long>();
            case JTokenType.Float:
                return token.Value<double>();
            case JTokenType.Date:
                return token.Value<DateTime>();
        }

        // Objects, properties, nulls and any other token type end up as an empty string.
        return "";
    }

    public static object PrepareJTokenResult(object token)
    {
        // A null input gives null rather than an empty string.
        if (token == null)
            return null;
        if (token is JProperty jProperty)
        {
            return GetTokenValue(jProperty);
        }
        else if (token is JArray array)
        {
            // Each element is reduced separately, so [1, "a", true] becomes "1, a, True", and a
            // nested array contributes only its first element.
            List<string> strings = array.Select(GetTokenValue).Select(x => x.ToString()).ToList();
            return string.Join(", ", strings);
        }
        else if (token is JObject jObject)
        {
            return GetTokenValue(jObject);
        }
        else if (token is JValue jValue)
        {
            return GetTokenValue(jValue);
        }
        else if (token is IEnumerable<JToken> enumerable)
        {
            List<string> strings = enumerable.Select(GetTokenValue).Select(x => x.ToString()).ToList();
            return string.Join(", ", strings);
        }

        // Input that is not a Json.NET token gives null.
        return null;
    }
}
