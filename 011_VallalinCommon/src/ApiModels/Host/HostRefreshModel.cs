/*
 * Bundles a host Guid with its processes and a raw JSON object of details.
 */
using System;
using Newtonsoft.Json.Linq;

namespace Vallalin.Common.ApiModels.Host
{
    public class HostRefreshModel
    {
        public Guid Guid { get; set; }

        public ProcessData Processes { get; set; }

        public JObject Details { get; set; }
    }
}
