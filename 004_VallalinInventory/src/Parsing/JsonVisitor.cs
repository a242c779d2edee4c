/*
 * Walks a JSON tree depth-first and passes every object it reaches to a callback, whose boolean
 * result decides whether the walk also descends into that object's children.
 */
using Newtonsoft.Json.Linq;
using System;

namespace Vallalin.Inventory.Parsing
{
    public class JsonVisitor
    {
        public static void VisitObjects(JObject root, Func<JObject, bool> callback)
        {
            VisitObjects(root.Children(), callback);
        }

        public static void VisitObjects(JEnumerable<JToken> tokens, Func<JObject, bool> callback)
        {
            foreach(var item in tokens)
            {
                // A property is replaced by its value so objects nested under keys are reached;
                // array elements arrive as bare tokens, and primitive values are skipped.
                var token = item.Type == JTokenType.Property ? ((JProperty)item).Value : item;
                if (token.Type == JTokenType.Array)
                {
                    VisitObjects(((JArray)token).Children(), callback);
                    continue;
                }
                if (token.Type != JTokenType.Object) continue;
                JObject jobj = (JObject)token;
                // Returning false visits the object but skips everything nested inside it.
                bool shouldRecurse = callback(jobj);
                if (shouldRecurse)
                    VisitObjects(jobj, callback);
            }
        }
    }
}
