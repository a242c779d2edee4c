/*
 * Pairs a host Guid with an untyped JSON object of metric data.
 */
using System;
using Newtonsoft.Json.Linq;

namespace Vallalin.Common.ApiModels.Host
{
    public class PushMetricsModel
    {
        public Guid Guid { get; set; }

        public JObject Data { get; set; }
    }
}
