/*
 * Converts a received value or status string into a DateTime using an exact format, the only
 * destination that dest accepts. The result replaces the value or the status on a copy of the
 * input.
 */
using System;
using System.Globalization;
using System.Threading.Tasks;
using Vallalin.Common.Profile;
using Vallalin.Inventory.Parsing;
using Newtonsoft.Json.Linq;

namespace Vallalin.Inventory.DeviceModels.VarTransformation
{
    public enum ConvertDestEnum
    {
        DateTime
    }

    public class ConvertTransformation : ISourceTransform
    {
        public ConvertDestEnum Dest;
        public string Format;

        /// <summary>
        /// dest is compared ignoring case, and an unknown dest throws ParseException. Without a
        /// dest key, Dest keeps its default, which is DateTime as the enum's first member, so the
        /// conversion still happens.
        /// </summary>
        public static ConvertTransformation Parse(JObject config)
        {
            var t = new ConvertTransformation();
            if (config.ContainsKey("dest"))
            {
                var dest = config["dest"].Value<string>();
                switch (dest.ToLower())
                {
                    case "datetime":
                        t.Dest = ConvertDestEnum.DateTime;
                        break;
                    default:
                        throw new ParseException("Unknown dest: "+dest);
                }
            }

            if (config.ContainsKey("format"))
            {
                t.Format = config["format"].Value<string>();
            }

            return t;
        }

        public ValueTask<ReceivedData> Transform(ReceivedData orig, TransformContext context)
        {
            var value = context.Mode == TransformMode.Value ? orig?.Value.ToString() : orig.Status;
            var clone = orig.Clone();
            object newValue;
            switch (Dest)
            {
                case ConvertDestEnum.DateTime:
                    // Surrounding whitespace is trimmed and the invariant culture is used, so with
                    // Format "HH:mm" the input " 07:30 " parses. A mismatch throws out of
                    // Transform.
                    newValue = System.DateTime.ParseExact(value.Trim(), Format, CultureInfo.InvariantCulture);
                    break;
                default:
                    newValue = value;
                    break;
            }

            if (context.Mode == TransformMode.Value)
            {
                clone.Value = newValue;
            }
            else
            {
                clone.Status = newValue?.ToString();
            }

            return new ValueTask<ReceivedData>(clone);
        }
    }
}
