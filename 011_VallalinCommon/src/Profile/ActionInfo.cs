/*
 * Data holder for one profile action: name, type, raw JSON, source, owning profile, source
 * transforms and an optional no-monitor interval in minutes.
 */
using Newtonsoft.Json.Linq;

namespace Vallalin.Common.Profile
{
    public class ActionInfo
    {
        public string Name;
        public string Type;
        public string Description;
        public JObject Json;

        public string Source;
        public ProfileInfo Profile;
        public ISourceTransform[] SourceTransformers;
        public int? DoNotMonitorIntervalMins;
    }
}
