/*
 * Picks the first of exactly two arguments when the input is a null reference and the second
 * otherwise; an empty string counts as not null.
 */
using Vallalin.Inventory.Parsing;

namespace Vallalin.Inventory.DeviceModels.VarTransformation.Funcs
{
    public class IsNullFunc : ITransFunc
    {
        public object Exec(object inValue, string[] args)
        {
            if (args.Length != 2) throw new ParseException("is_null: must be just two arguments (status_if_null, else_status)");

            return inValue == null ? args[0] : args[1];
        }
    }
}
