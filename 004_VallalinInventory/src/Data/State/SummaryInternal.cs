/*
 * Holds one settable flag, MayBeProcessed, for summary state.
 */
namespace Vallalin.Inventory.Data.State
{
    public class SummaryInternal
    {
        public bool MayBeProcessed { get; set; }
    }
}
