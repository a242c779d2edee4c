/*
 * Classifies a value or status as OK, WARNING or CRITICAL by comparing it, ignoring case, with
 * three configurable strings. Parse replaces the defaults "ok", "warning" and "critical" from keys
 * of the same names. Transform reads the value as text in SOURCE mode, or the status in any other
 * mode, and writes the classification back to that same slot.
 */
using Vallalin.Common.Profile;
using Newtonsoft.Json.Linq;
using System;
using System.Threading.Tasks;

namespace Vallalin.Inventory.DeviceModels.VarTransformation
{
    public class ValueTransformation : ISourceTransform
    {
        /// <summary>
        /// Result strings written by Transform.
        /// </summary>
        public const string RESULT_OK = "OK";
        public const string RESULT_WARNING = "WARNING";
        public const string RESULT_CRITICAL = "CRITICAL";

        /// <summary>
        /// Input texts to match, compared case-insensitively.
        /// </summary>
        public string OkValue = "ok";
        public string CriticalValue = "critical";
        public string WarningValue = "warning";

        public static ValueTransformation Parse(JObject config)
        {
            ValueTransformation vt = new ValueTransformation();
            if (config.ContainsKey("ok"))
            {
                vt.OkValue = config["ok"].Value<string>();
            }
            if (config.ContainsKey("critical"))
            {
                vt.CriticalValue = config["critical"].Value<string>();
            }
            if (config.ContainsKey("warning"))
            {
                vt.WarningValue = config["warning"].Value<string>();
            }
            return vt;
        }

        public ValueTask<ReceivedData> Transform(ReceivedData orig, TransformContext context)
        {
            var value = context.Mode == TransformMode.SOURCE ? orig?.Value?.ToString() : orig.Status;

            ReceivedData result = orig.Clone();

            // Anything that matches no configured text, including null, ends up CRITICAL.
            string tr = RESULT_CRITICAL;
            string lvalue = value?.ToLowerInvariant();
            // OK is tested before WARNING, so if both use the same text the result is OK. Example:
            // with ok "up" and warning "degraded", "UP" gives OK, "Degraded" gives WARNING and
            // "down" gives CRITICAL.
            if (OkValue.ToLowerInvariant() == lvalue)
            {
                tr = RESULT_OK;
            }
            else if (WarningValue.ToLowerInvariant() == lvalue)
            {
                tr = RESULT_WARNING;
            }
            else if (CriticalValue.ToLowerInvariant() == lvalue)
            {
                tr = RESULT_CRITICAL;
            }

            if (context.Mode == TransformMode.SOURCE)
            {
                result.Value = tr;
            }
            else
            {
                result.Status = tr;
            }
            return new ValueTask<ReceivedData>(result);
        }
    }
}
