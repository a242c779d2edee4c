using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Linq;

namespace Vallalin.Inventory.DeviceModels.VarTransformation.Expressions
{
    public class RedfishJsonUtils
    {
        //
        // Summary:
        //     Gets Redfish members ids from Thermal or Processors object
        //
        //     { "@odata.id": "/redfish/v1/Chassis/1/Thermal/Temperatures/0" },
        //     { "@odata.id": "/redfish/v1/Chassis/1/Thermal/Temperatures/1" },
        //     { "@odata.id": "/redfish/v1/Chassis/1/Thermal/Temperatures/2" },
        //     { "@odata.id": "/redfish/v1/Chassis/1/Thermal/Temperatures/3" },
        //     { "@odata.id": "/redfish/v1/Chassis/1/Thermal/Temperatures/4" },
        //     { "@odata.id": "/redfish/v1/Chassis/1/Thermal/Temperatures/5" }
        // The result will be
        // [0,1,2,3,4,5]
        public string GetStringIndexes(object jNode)
        {
            if (!(jNode is JObject jObject))
            {
                // Anything other than a JSON object, including a JArray or a plain string, gives
                // null rather than an empty list.
                return null;
            }

            // Each member's first property value is taken and split on '/', keeping the last
            // non-empty segment, so a trailing slash does not yield an empty id. A member with no
            // properties becomes a null entry.
            string[] idsArr = (from member in jObject.SelectTokens("Members[*]")
                               select member.First?.First).Select(delegate (JToken member)
                               {
                                   string text = member?.Value<string>();
                                   char[] separator = new char[1] { '/' };
                                   return text?.Split(separator, StringSplitOptions.RemoveEmptyEntries).Last();
                               }).ToArray();
            // The ids are returned as JSON array text, e.g. ["0","1","2"], not as a CLR array.
            return JArray.FromObject(idsArr).ToString();
        }


        //
        // Summary:
        //     Gets cpu temperature from Redfish Thermal object.
        public string GetCpuTemperature(object jNode, string cpuId)
        {
            if (jNode is JToken jToken)
            {
                // The match is a substring test, so cpuId "1" also matches "CPU 10" and "CPU 11";
                // a null Name counts as no match.
                if (jToken["Name"]?.Value<string>().Contains("CPU " + cpuId) ?? false)
                {
                    // Only the first ReadingCelsius token is used, returned as its JSON text.
                    return jToken?.SelectTokens("ReadingCelsius").FirstOrDefault()?.ToString();
                }
                return null;
            }

            // The serialized text is never used; it only adds serialization cost for every
            // non-token input.
            var jsonData = JsonConvert.SerializeObject(jNode);
            // A non-token input is treated as a sequence of sensor tokens, and the first one whose
            // name contains the CPU label wins. Any other input type gives null.
            JToken val = (jNode as System.Collections.Generic.IEnumerable<JToken>)?
                .FirstOrDefault(x => x["Name"]?.Value<string>().Contains("CPU " + cpuId) ?? false)?.SelectTokens("ReadingCelsius").FirstOrDefault();
            return val?.ToString();
        }


        //
        // Summary:
        //     Gets RedfishV1 object links values. For singlevalued objects: PowerSupply expression
        //     should be `links.PowerSupplies`
        //
        //     {
        //     "links": {
        //     "PowerSupplies": [
        //     { "@odata.id": "/redfish/v1/Chassis/1/Power/PowerSupplies/PSU1" },
        //     { "@odata.id": "/redfish/v1/Chassis/1/Power/PowerSupplies/PSU2" },
        //     { "@odata.id": "/redfish/v1/Chassis/1/Power/PowerSupplies/PSU3" }
        //     ]
        //     }
        //     }
        //
        //     If it is a multivalued object you should specify object to get values. ChassisMembers
        //     expression `links.GuaranteedMemory.{}` PoweredBy `links.Oem.Lenovo.ExternalPortSwitch.{}`
        //     OverriddenBy `links.GuaranteedMemory.{}` where {} is key.
        //
        //     {
        //     "links": {
        //     "Oem": {
        //     "Lenovo": {
        //     "ExternalPortSwitch": {
        //     "Switch2": { "@odata.id": "/redfish/v1/Chassis/2/" },
        //     "Switch3": { "@odata.id": "/redfish/v1/Chassis/3/" }
        //     }
        //     }
        //     },
        //     "GuaranteedMemory": {
        //     "Memory2": { "@odata.id": "/redfish/v1/Chassis/2/Memory/0/" },
        //     "Memory3": { "@odata.id": "/redfish/v1/Chassis/3/Memory/0" }
        //     },
        //     "ChassisMembers": [
        //     { "@odata.id": "/redfish/v1/Chassis/2/" },
        //     { "@odata.id": "/redfish/v1/Chassis/3/" }
        //     ]
        //     }
        //     }
        //
        //  If the object is a collection you should specify [] in the expression
        public string[] GetLinkValues(object jNode, string link)
        {
            // Only a JSON object is accepted; any other node gives null, not an empty array.
            if (!(jNode is JObject jObject))
            {
                return null;
            }
            // A trailing "[]" selects every element of the named collection through a JSONPath
            // wildcard. Without it, the path is evaluated as written, so a "{}" key segment must
            // already be filled in by the caller.
            if (link.EndsWith("[]"))
            {

                string obj = link.Replace("[]", "");
                string linkExpression = "$.links." + obj + "[*]";
                // Each element's first property value is taken, which is the "@odata.id" in the
                // documented shapes. An element with no properties would throw on First.First.
                return (from member in jObject.SelectTokens(linkExpression)
                               select ((member != null) ? member.First.First : null)?.Value<string>()).ToArray();
            }

            string linkExpression2 = "$.links." + link;
            return (from member in jObject.SelectTokens(linkExpression2)
                    select ((member != null) ? member.First.First : null)?.Value<string>()).ToArray();
        }
    }
}
