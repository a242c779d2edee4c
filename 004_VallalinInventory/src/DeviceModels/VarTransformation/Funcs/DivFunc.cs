/*
 * Divides the input by the single argument, both parsed as doubles with invariant culture so "."
 * is the decimal separator. Example: "10" with "4" gives 2.5.
 */
using System;

using Vallalin.Inventory.Parsing;

namespace Vallalin.Inventory.DeviceModels.VarTransformation.Funcs
{
    [Obsolete]
    public class DivFunc : ITransFunc
    {
        public object Exec(object inValue, string[] args)
        {
            if (args.Length != 1) throw new ParseException("div: must be just one argument");

            if (inValue == null) return null;

            double val = double.Parse(inValue.ToString(), System.Globalization.CultureInfo.InvariantCulture);
            double arg = double.Parse(args[0], System.Globalization.CultureInfo.InvariantCulture);

            // Double division does not throw: a zero divisor yields infinity or NaN.
            return val / arg;
        }
    }
}
