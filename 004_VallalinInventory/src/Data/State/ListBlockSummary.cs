/*
 * Object block summary extended with an item count and a starting index.
 */
namespace Vallalin.Inventory.Data.State
{
    public class ListBlockSummary : ObjectBlockSummary
    {
        public int Count { get; set; }
        public int StartIndex { get; set; }
    }
}
