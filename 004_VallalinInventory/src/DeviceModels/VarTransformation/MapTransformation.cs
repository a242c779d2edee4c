/*
 * Rewrites a variable's value or status through a lookup table loaded from configuration. Parse
 * reads an optional default, an optional "take" choice and an "items" list of "key=value" strings.
 * Transform chooses its input by transform mode or by the take override, turns it into a lookup
 * key, and writes the mapped result back to the slot that matches the mode.
 */
using Vallalin.Common.Profile;
using Vallalin.Inventory;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace Vallalin.Inventory.DeviceModels.VarTransformation
{
    public class MapTransformation : ISourceTransform
    {
        /// <summary>
        /// Replacement used when no key matches; when it is null, the looked-up value passes
        /// through unchanged.
        /// </summary>
        private string Default = null;
        /// <summary>
        /// NONE keeps the input chosen by the transform mode; VALUE or VARIABLE_STATUS overrides it
        /// in any mode.
        /// </summary>
        private MapUseType Use = MapUseType.NONE;
        /// <summary>
        /// Filled only by Parse; an instance created any other way leaves it null.
        /// </summary>
        private Dictionary<string, string> Transforms;

        public static MapTransformation Parse(JObject config)
        {
            MapTransformation tr = new MapTransformation();

            if (config.ContainsKey("default"))
            {
                tr.Default = config["default"].Value<string>();
            }

            if (config.ContainsKey("take"))
            {
                string sUse = config["take"].Value<string>();
                // The match is case-insensitive; any other text leaves Use at NONE.
                switch (sUse.ToUpper())
                {
                    case "VALUE": tr.Use = MapUseType.VALUE; break;
                    case "STATUS": tr.Use = MapUseType.VARIABLE_STATUS; break;
                }
            }

            tr.Transforms = new Dictionary<string, string>();
            // The "items" key must be present, since its value is cast and enumerated directly.
            foreach (JToken item in (JArray)config["items"])
            {
                string s = item.Value<string>();
                // Only the first two pieces are used, so "a=b=c" maps "a" to "b". An entry without
                // "=" is skipped, and a later duplicate key replaces the earlier one.
                string[] pair = s.Split("=");
                if (pair.Length < 2) { continue; }

                tr.Transforms[pair[0]] = pair[1];
            }
            return tr;
        }

        public ValueTask<ReceivedData> Transform(ReceivedData orig, TransformContext context)
        {
            ReceivedData result = orig.Clone();

            object val = null;

            switch (context.Mode)
            {
                case TransformMode.SOURCE: val = orig?.Value?.ToString(); break;
                case TransformMode.STATUS: val = orig?.Status; break;
                default: throw new NotImplementedException($"unknown transform mode: {context.Mode}");
            }

            // This runs after the mode switch, so it takes precedence; VALUE takes the raw object
            // rather than its string form.
            switch(Use)
            {
                case MapUseType.VALUE: val = orig?.Value; break;
                case MapUseType.VARIABLE_STATUS: val = orig?.Status; break;
            }

            // A null input is looked up under the literal key "null", so an item "null=0" catches
            // missing values.
            string pattern = val == null ? "null" : val.ToString();

            // Example: with items "1=UP" and "2=DOWN" and default "UNKNOWN", value 2 gives "DOWN"
            // and 3 gives "UNKNOWN"; with no default, 3 stays as "3".
            object item = Default ?? val;

            if (Transforms.ContainsKey(pattern))
                item = Transforms[pattern];

            switch (context.Mode)
            {
                case TransformMode.SOURCE: result.Value = item; break;
                case TransformMode.STATUS: result.Status = item?.ToString(); break;
                default: throw new NotImplementedException($"unknown transform mode: {context.Mode}");
            }
            return new ValueTask<ReceivedData>(result);
        }
    }
}
