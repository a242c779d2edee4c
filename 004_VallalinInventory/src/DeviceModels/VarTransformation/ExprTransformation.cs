/*
 * Evaluates a configured lambda expression against the received value or status, which the
 * expression sees as x along with a set of named helper objects. The result is written into a copy
 * of the input, and a boolean result can be swapped for the configured if_true or if_false string.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Vallalin.Common.Profile;
using Vallalin.Inventory.DeviceModels.VarTransformation.Expressions;
using Vallalin.Inventory.Parsing;
using log4net;
using Newtonsoft.Json.Linq;
using NReco.Linq;

namespace Vallalin.Inventory.DeviceModels.VarTransformation
{
    public class ExprTransformation : ISourceTransform, ICloneable
    {
        private ILog _log = LogManager.GetLogger(typeof(ExprTransformation));

        /// <summary>
        /// One static parser instance is shared by every ExprTransformation.
        /// </summary>
        private static LambdaParser _parser = new LambdaParser();
        public string Expr;
        public string IsTrue;
        public string IsFalse;

        public static ExprTransformation Parse(JObject config)
        {
            var t = new ExprTransformation {Expr = config["expr"].Value<string>()};
            if (config.ContainsKey("if_true")) t.IsTrue = config["if_true"].Value<string>();
            if (config.ContainsKey("if_false")) t.IsFalse = config["if_false"].Value<string>();
            return t;
        }
        

        /// <summary>
        /// Builds a new dictionary of new helper instances on every call, under the names an
        /// expression uses to reach them.
        /// </summary>
        private Dictionary<string, object> BuildContext(TransformContext tcontext)
        {
                var ctx =  new Dictionary<string, object>();
                ctx["TimeUtils"] = new TimeUtils();
                ctx["HexUtils"] = new Common.Utils.HexUtils();
                ctx["JsonUtils"] = new JsonUtils();
                ctx["DiskUtils"] = new DiskUtils();
                ctx["MlnxJsonUtils"] = new MlnxJsonUtils();
                ctx["RedfishJsonUtils"] = new RedfishJsonUtils();
                return ctx;
        }

        public ValueTask<ReceivedData> Transform(ReceivedData orig, TransformContext tcontext)
        {
            var clone = orig.Clone();
            var x = tcontext.Mode == TransformMode.Value ? orig?.Value : orig?.Status;
            var ctx = BuildContext(tcontext);
            ctx["x"] = x;
            object value = null;
            // An expression that throws is only logged at Info level. value stays null, and the
            // transformation still returns a copy carrying that null.
            try
            {
                value = _parser.Eval(Expr, ctx);
            }
            catch (Exception e)
            {
                _log.Info($"expr '{Expr}' exception {e}'");
            }

            // Only actual booleans are replaced: true becomes IsTrue and false becomes IsFalse.
            // Non-boolean results, and the null from a failed evaluation, pass through unchanged.
            if (IsTrue != null)
            {
                if (value is bool && (bool)value) value = IsTrue;
            }
            if (IsFalse != null)
            {
                if (value is bool && !(bool)value) value = IsFalse;
            }

            if (tcontext.Mode == TransformMode.Value)
            {
                clone.Value = value;
            }
            else
            {
                clone.Status = value != null ? value.ToString() : null;
            }

            return new ValueTask<ReceivedData>(clone);
        }

        /// <summary>
        /// The copy gets its own logger from the field initializer, and the string Clone calls
        /// return the same immutable instances.
        /// </summary>
        public object Clone()
        {
            return new ExprTransformation()
            {
                Expr = (string)Expr.Clone(),
                IsFalse = (string)IsFalse?.Clone(),
                IsTrue = (string)IsTrue?.Clone()
            }; 
        }
    }
}
