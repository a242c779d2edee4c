/*
 * Compares the input with a threshold. The three arguments are the threshold, the result when the
 * input is less, and the result otherwise.
 */
using Vallalin.Inventory.Parsing;

namespace Vallalin.Inventory.DeviceModels.VarTransformation.Funcs
{
    public class LessFunc : ITransFunc
    {

        public object Exec(object inValue, string[] args)
        {
            if (args.Length != 3) throw new ParseException("div: must be just three arguments (value, result, else_result");

            if (inValue == null) return args[2];

            double val = double.Parse(inValue.ToString(), System.Globalization.CultureInfo.InvariantCulture);
            double arg = double.Parse(args[0], System.Globalization.CultureInfo.InvariantCulture);

            // Example: input "3" with "5","LOW","OK" gives "LOW", while input "5" gives "OK"
            // because the test is strict.
            return val < arg ? args[1] : args[2];
        }
    }
}
