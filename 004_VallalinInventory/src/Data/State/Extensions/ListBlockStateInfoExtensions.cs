/*
 * Combines the tray-ref validity flags of every variable in every item of a list block as a
 * logical OR. The result is null when no variable carries a flag, true when any flag is true, and
 * false otherwise. E.g. flags false, true give true; flags false, false give false.
 */
using System.Linq;

namespace Vallalin.Inventory.Data.State.Extensions
{
    public static class ListBlockStateInfoExtensions
    {
        public static bool? IsTrayRefValid(this ListBlockStateInfo block)
        {
            bool? result = default;

            foreach (var variable in block.Items.SelectMany(listBlockItem => listBlockItem.Variables.Where(variable => variable.Internal.IsValidTrayRef.HasValue)))
            {
                if (!result.HasValue)
                {
                    result = variable.Internal.IsValidTrayRef.Value;
                    continue;
                }

                if (variable.Internal.IsValidTrayRef.Value)
                {
                    result = true;
                }
            }

            return result;
        }
    }
}
