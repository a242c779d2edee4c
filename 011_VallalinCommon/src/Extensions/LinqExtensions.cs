/*
 * Filters null references out of a sequence lazily; the class constraint limits it to reference
 * types.
 */
using System.Collections.Generic;
using System.Linq;
using System.Net.NetworkInformation;
using Vallalin.Common.Exceptions;

namespace Vallalin.Common.Extensions
{
    public static class LinqExtensions
    {
        public static IEnumerable<T> SkipNulls<T>(this IEnumerable<T> source) where T: class
        {
            return source.Where(item => item != null);
        }
    }
}
