/*
 * Converts the input's string form from hexadecimal using HexUtils.HexToInt64; a null input is
 * passed on as null.
 */
using Vallalin.Common.Utils;

namespace Vallalin.Inventory.DeviceModels.VarTransformation.Funcs
{
    public class HexToInt64Func : ITransFunc
    {
        public object Exec(object inValue, string[] args)
        {
            return new HexUtils().HexToInt64(inValue?.ToString());
        }
    }
}
