/*
 * Agent description returned by search-agent and mapped from camel-case JSON keys; Settings
 * arrives as a plain string, not an object.
 */
using System;
using Newtonsoft.Json;

namespace Vallalin.Common.HttpClients.Data.Response
{
    public class Agent
    {
        [JsonProperty("guid")]
        public Guid Guid {get;set;}
        [JsonProperty("name")]
        public string Name {get;set;}
        [JsonProperty("osVersion")]
        public string OsVersion {get;set;}
        [JsonProperty("settings")]
        public string Settings {get;set;}
    }



}
