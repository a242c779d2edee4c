/*
 * State of a whole list block: its items plus a block-level summary.
 */
using System.Collections.Generic;

namespace Vallalin.Inventory.Data.State
{
    public class ListBlockStateInfo
    {
        public List<ListBlockItem> Items { get; set; }
        public ListBlockSummary Summary { get; set; }
    }
}
