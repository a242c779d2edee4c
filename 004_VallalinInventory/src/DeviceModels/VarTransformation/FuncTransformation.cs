/*
 * Applies one built-in function, chosen by the func setting from a fixed list, to the received
 * value or status together with string arguments from the config. The result is stored on a copy
 * of the input.
 */
using System.Threading.Tasks;
using Vallalin.Common.Profile;
using Vallalin.Inventory.DeviceModels.VarTransformation.Funcs;
using Vallalin.Inventory.Parsing;
using Newtonsoft.Json.Linq;

namespace Vallalin.Inventory.DeviceModels.VarTransformation
{
    public class FuncTransformation : ISourceTransform
    {
        public ITransFunc Func;
        public string[] Args = new string[0];

        /// <summary>
        /// Returns null instead of throwing when func is missing. The name is compared ignoring
        /// case, and an unknown name throws ParseException.
        /// </summary>
        public static FuncTransformation Parse(JObject config)
        {
            var t = new FuncTransformation();
            if (!config.ContainsKey("func")) return null;
            var func = config["func"].Value<string>();
            switch (func.ToLower())
            {
                case "div":
                    t.Func = new DivFunc();
                    break;
                case "less":
                    t.Func = new LessFunc();
                    break;
                case "hex_to_int":
                    t.Func = new HexToInt64Func();
                    break;
                case "is_null":
                    t.Func = new IsNullFunc();
                    break;
                case "is_empty":
                    t.Func = new IsEmptyFunc();
                    break;
                case "stringarray_distinct":
                    t.Func = new StringArrayDistinctFunc();
                    break;
                case "array_tostring":
                    t.Func = new ArrayToStringFunc();
                    break;
                case "duration_ms_to_human_readable":
                    t.Func = new DurationToHumanReadableStringFunc();
                    break;
                default:
                    throw new ParseException("Func not defined: " + func);
            }

            if (config.ContainsKey("args"))
            {
                // args is one comma-separated string that is split without trimming, so "2, 3"
                // gives "2" and " 3". Without args the array stays empty.
                t.Args = config["args"].Value<string>().Split(',');
            }

            return t;
        }

        public ValueTask<ReceivedData> Transform(ReceivedData orig, TransformContext context)
        {
            var clone = orig.Clone();
            object x = null;
            if (context.Mode == TransformMode.Value)
            {
                if (orig.Value != null)
                {
                    // Arrays are passed to the function as they are, so functions can work on the
                    // elements. Any other value is passed as its string form, and a null value
                    // stays null.
                    x = orig.Value.GetType().IsArray ? orig.Value : orig.Value.ToString();
                }
            }
            else x = orig.Status;
            
            var value = Func?.Exec(x, Args);
            if (context.Mode == TransformMode.Value)
            {
                clone.Value = value;
            }
            else
            {
                // In status mode the function's result is stored as its string form, or as null.
                clone.Status = value != null ? value.ToString() : null;
            }
            return new ValueTask<ReceivedData>(clone);
        }
    }
}
