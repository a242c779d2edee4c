/*
 * Returns the first argument when the input is null, empty or whitespace after ToString, and the
 * second one otherwise.
 */
using System;

using Vallalin.Inventory.Parsing;

namespace Vallalin.Inventory.DeviceModels.VarTransformation.Funcs
{
    public class IsEmptyFunc : ITransFunc
    {
        public object Exec(object inValue, string[] args)
        {
            if (args.Length != 2) throw new ParseException("is_empty: must be just two arguments (status_if_empty, else_status)");

            string valIfEmpty = args[0];
            string valNotEmpty = args[1];

            // Because of Trim, whitespace-only text counts as empty, so "  " returns args[0].
            if (string.IsNullOrEmpty(inValue?.ToString()?.Trim())) return valIfEmpty;

            return valNotEmpty;
        }
    }
}
