/*
 * Copies either the value or the status of received data into the slot chosen by the transform
 * mode: the value in SOURCE mode, and the status as a string in any other mode. Parse reads "take"
 * as "value" or "status" and ignores case.
 */
using Vallalin.Common.Profile;
using Vallalin.Inventory.Parsing;
using Newtonsoft.Json.Linq;
using System.Threading.Tasks;

namespace Vallalin.Inventory.DeviceModels.VarTransformation
{
    public class TakeTransformation : ISourceTransform
    {
        /// <summary>
        /// Which field of the incoming data Transform reads.
        /// </summary>
        public enum TakeType
        {
            Value,

            Status
        }

        /// <summary>
        /// Set by Parse; on an instance built otherwise it keeps its default, Value.
        /// </summary>
        public TakeType WhatToTake;

        public static TakeTransformation Parse(JObject config)
        {
            TakeTransformation t = new TakeTransformation();
            // A missing "take" key returns null, which leaves this transform out of the parsed
            // list; unknown text throws ParseException instead.
            if (!config.ContainsKey("take")) return null;
            string sWhat = config["take"].Value<string>().ToLower();
            switch (sWhat)
            {
                case "value": 
                    t.WhatToTake = TakeType.Value;
                    break;

                case "status":
                    t.WhatToTake = TakeType.Status; 
                    break;

                default:
                    throw new ParseException("take param must be aither value or take");
            }

            return t;
        }

        #region ISourceTransform Members
        public ValueTask<ReceivedData> Transform(ReceivedData orig, TransformContext context)
        {
            ReceivedData result = orig.Clone();

            // Example: with take "status" in SOURCE mode, a status of "OK" becomes the result's
            // value "OK".
            var value = WhatToTake == TakeType.Value ? orig?.Value : orig?.Status;

            if (context.Mode == TransformMode.SOURCE)
            {
                result.Value = value;
            }
            else
            {
                // A null taken value stores a null status in STATUS mode; SOURCE mode simply stores null.
                result.Status = value?.ToString();
            }

            return new ValueTask<ReceivedData>(result);
        }
        #endregion
    }
}
