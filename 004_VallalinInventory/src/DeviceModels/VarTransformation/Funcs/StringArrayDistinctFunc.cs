/*
 * Splits the input text on a separator, removes duplicates and rejoins the items sorted with the
 * default string comparer; for example "b,a,b" gives "a,b".
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Vallalin.Inventory.DeviceModels.VarTransformation.Funcs
{
    public class StringArrayDistinctFunc : ITransFunc
    {

        public object Exec(object inValue, string[] args)
        {
            string separator = ",";
            if (args.Any())
            {
                // Several arguments are joined with commas into one multi-character separator.
                // Items are not trimmed, so "a, a" keeps "a" and " a" apart.
                separator = string.Join(",", args);
            }

            if (inValue == null) return null;

            var items = inValue.ToString().Split(separator).ToHashSet();

            List<string> sorted = items.OrderBy(s => s).ToList();

            return string.Join(separator, sorted);
        }
    }
}
