/*
 * One element of a list block: its summary and its variable states.
 */
using System.Collections.Generic;

namespace Vallalin.Inventory.Data.State
{
    public class ListBlockItem
    {
        public ListBlockItemSummary Summary { get; set; }
        public List<VariableStateInfo> Variables { get; set; }
    }
}
