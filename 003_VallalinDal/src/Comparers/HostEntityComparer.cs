/*
 * Compares host rows by Id alone, after null and exact-type checks, and hashes them by that same
 * Id.
 */
using Vallalin.Dal.DB.Entities;
using System.Collections.Generic;

namespace Vallalin.Dal.Comparers;

/// <inheritdoc />
public class HostEntityComparer : IEqualityComparer<HostEntity>
{
    /// <inheritdoc />
    public bool Equals(HostEntity x, HostEntity y)
    {
        if (ReferenceEquals(x, y)) return true;
        if (ReferenceEquals(x, null)) return false;
        if (ReferenceEquals(y, null)) return false;
        if (x.GetType() != y.GetType()) return false;

        return x.Id == y.Id;
    }

    /// <inheritdoc />
    public int GetHashCode(HostEntity obj)
    {
        // Returning the Id unchanged keeps hashing consistent with Equals, which compares only Id;
        // a null obj throws.
        return obj.Id;
    }
}
