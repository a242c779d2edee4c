/*
 * State of a single-object block: its summary and its variable states.
 */
using System.Collections.Generic;

namespace Vallalin.Inventory.Data.State
{
    public class ObjectBlockStateInfo
    {
        public ObjectBlockSummary Summary { get; set; }
        public List<VariableStateInfo> Variables { get; set; }
    }
}
