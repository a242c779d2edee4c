/*
 * Looks up network interfaces in a sequence of JSON tokens whose elements each have, as their
 * first child, a property named after an interface. Index lookups count only properties whose
 * names start with "Eth", in input order. The name and status helpers both go through
 * GetInterfaceByIndex and return an empty string when nothing is found. The string-index helpers
 * filter by a caller-supplied name prefix instead.
 */
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Vallalin.Inventory.DeviceModels.VarTransformation.Expressions
{
    public class MlnxJsonUtils
    {

        /// <summary>
        /// Example: for elements named "Eth1/1", "mgmt0" and "Eth1/2", index 1 returns "Eth1/2"; a
        /// negative or too-large index returns null.
        /// </summary>
        public JProperty GetInterfaceByIndex(object jNode, int index)
        {

            if (index < 0) return null;

            var nodes = jNode as IEnumerable<JToken>;
            if (nodes == null)
                return null;
            
            var eths = nodes.Where(t => ((JProperty)t.First).Name.StartsWith("Eth")).ToArray();

            if (eths.Length > index) return (JProperty)eths[index].First;
            return null;
        }

        public string GetInterfaceNameByIndex(object jNode, int index)
        {
            var ethObj = GetInterfaceByIndex(jNode, index);
            if (ethObj == null) return "";
            return ethObj.Name;
        }

        /// <summary>
        /// The property value's first child must be an object with "Admin state" and "Operational
        /// state", compared case-insensitively. An interface whose admin state is disabled reports
        /// OK whatever its operational state; otherwise UP gives OK, DOWN gives WARNING, and
        /// anything else gives CRITICAL.
        /// </summary>
        public string GetInterfaceStatusByIndex(object jNode, int index)
        {
            var ethObj = GetInterfaceByIndex(jNode, index);
            if (ethObj == null) return "";

            string adminState = ethObj.First.First["Admin state"].Value<string>().ToUpper();
            if (adminState.StartsWith("DISABLE")) return "OK";

            string operationalState = ethObj.First.First["Operational state"].Value<string>().ToUpper();
            if (operationalState == "UP") return "OK";
            if (operationalState == "DOWN") return "WARNING";

            return "CRITICAL";
        }

        public string GetStringIndices(object jNode, string name)
        {
            var nodes = jNode as IEnumerable<JToken>;
            if (nodes == null)
                return null;

            // Returns the matching names as JSON array text, e.g. ["Eth1/1","Eth1/2"].
            var eths = nodes.Select(x => (JProperty)x.First).Where(x => x.Name.StartsWith(name)).Select(x => x.Name).ToArray();

            return JArray.FromObject(eths).ToString();
        }

        public JProperty GetInterfaceByStringIndex(object jNode, string filter, string index)
        {
            var nodes = jNode as IEnumerable<JToken>;
            if (nodes == null)
                return null;

            // The index must be a full interface name that also starts with the filter. Two
            // matching properties with the same name make ToDictionary throw.
            var eths = nodes.Select(x => (JProperty)x.First).Where(x => x.Name.StartsWith(filter)).ToDictionary(x => x.Name);

            if (eths.ContainsKey(index))
            {
                return eths[index];
            }

            return null;
        }

    }
}
