/*
 * Combines an object block's variable tray-ref flags as a logical OR: null when no variable has a
 * flag, true if any flag is true, and false when every flagged variable is false.
 */
using System.Linq;

namespace Vallalin.Inventory.Data.State.Extensions
{
    public static class ObjectBlockStateInfoExtensions
    {
        public static bool? IsTrayRefValid(this ObjectBlockStateInfo block)
        {
            bool? result = default;

            foreach (var variable in block.Variables.Where(variable => variable.Internal.IsValidTrayRef.HasValue))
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
