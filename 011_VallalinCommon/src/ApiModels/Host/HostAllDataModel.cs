/*
 * Bundles a host Guid with its process list and an untyped JSON object of metrics.
 */
using System;
using Newtonsoft.Json.Linq;

namespace Vallalin.Common.ApiModels.Host
{
    public class HostAllDataModel
    {
        public Guid Guid { get; set; }

        public ProcessData Processes { get; set; }

        public JObject Metrics { get; set; }
    }
}
