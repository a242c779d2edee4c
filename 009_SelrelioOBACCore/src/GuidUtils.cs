using System;
using System.Collections.Generic;
using System.Linq;

namespace Selrelio.OBAC.Core
{
    public static class GuidUtils
    {
        /// <summary>
        /// Compares as sets: order and repeats do not count, null counts as empty.
        /// </summary>
        public static bool ListDiffers(Guid[] a, IEnumerable<Guid> b)
        {
            return !new HashSet<Guid>(a ?? new Guid[0]).SetEquals(b ?? Enumerable.Empty<Guid>());
        }
    }
}
