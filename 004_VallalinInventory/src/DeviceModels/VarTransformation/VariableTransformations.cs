/*
 * Builds the list of transforms declared on a configuration node. ParseSource finds the attribute
 * for the requested mode, accepts either a single object or an array of objects, and passes each
 * object to ParseTransform. ParseTransform dispatches on the object's "type" to the matching Parse
 * method. Null results are dropped, so the array holds only built transforms, in declaration
 * order.
 */
using Vallalin.Common.Profile;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Vallalin.Inventory.DeviceModels.VarTransformation
{
    public class VariableTransformations
    {
        /// <summary>
        /// SOURCE mode reads "sourceTransform"; every other mode reads "statusTransform".
        /// </summary>
        private const string SOURCE_TRANSFORM_ATTR = "sourceTransform";
        private const string STATUS_TRANSFORM_ATTR = "statusTransform";

        public static ISourceTransform[] ParseSource(JObject node, TransformMode mode = TransformMode.Source)
        {
            string attrName = mode == TransformMode.SOURCE ? SOURCE_TRANSFORM_ATTR : STATUS_TRANSFORM_ATTR;

            // A null node or a missing attribute yields an empty array, never null.
            if (node == null || !node.ContainsKey(attrName)) { return new ISourceTransform[0]; }

            var item = node[attrName];

            List<ISourceTransform> res = new List<ISourceTransform>();

            // Any other token type, such as a plain string, yields an empty result.
            switch (item.Type)
            {
                case JTokenType.Object:
                    var node1 = ParseTransform((JObject)item);
                    if (node1 != null) res.Add(node1);
                    break;

                case JTokenType.Array:
                    var arrx = (JArray)item;
                    foreach (var trnode in arrx)
                    {
                        // Array elements that are not objects are skipped silently.
                        if (trnode.Type != JTokenType.Object) continue;
                        var node11 = ParseTransform((JObject)trnode);
                        if (node11 != null) res.Add(node11);
                    }
                    break;
            }

            return res.ToArray();
        }


        public static ISourceTransform ParseTransform(JObject trNode)
        {
            // The type name is lowercased, so "Map" and "map" select the same transform.
            var type = trNode["type"].Value<string>().ToLower();
            switch (type)
            {
                case "expr":
                    return ExprTransformation.Parse(trNode);
                case "map":
                    return MapTransformation.Parse(trNode);
                case "substring":
                    return SubstringTransformation.Parse(trNode);
                case "func":
                    return FuncTransformation.Parse(trNode);
                case "value":
                    return ValueTransformation.Parse(trNode);
                case "take":
                    return TakeTransformation.Parse(trNode);
                case "convert":
                    return ConvertTransformation.Parse(trNode);
                case "delta":
                    return DeltaTransformation.Parse(trNode);

            }
            // An unrecognized type returns null, which ParseSource discards.
            return null;
        }

    }
}
