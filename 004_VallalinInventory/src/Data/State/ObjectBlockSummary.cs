/*
 * Carries a block's summary as plain settable properties, with no checks, so the string and JSON
 * properties start out null.
 */
using Vallalin.Common.Enums;

namespace Vallalin.Inventory.Data.State
{
    public class ObjectBlockSummary
    {
        
        public string BlockName { get; set; }
        public string BlockDescription { get; set; }
        public HostStatus Status { get; set; }
        /// <summary>
        /// Arbitrary JSON as a Newtonsoft JObject, whose shape this class does not fix.
        /// </summary>
        public Newtonsoft.Json.Linq.JObject View { get; set; }
        public string ParentBlockName { get; set; }
        public SummaryInternal Internal { get; set; }
    }
}
