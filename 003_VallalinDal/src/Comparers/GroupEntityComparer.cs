/*
 * Compares group rows by Id alone, after null and exact-type checks, and hashes them by that same
 * Id.
 */
using Vallalin.Dal.DB.Entities;
using System.Collections.Generic;

namespace Vallalin.Dal.Comparers;

/// <inheritdoc />
public class GroupEntityComparer : IEqualityComparer<GroupEntity>
{
    /// <inheritdoc />
    public bool Equals(GroupEntity x, GroupEntity y)
    {
        if (ReferenceEquals(x, y)) return true;
        if (ReferenceEquals(x, null)) return false;
        if (ReferenceEquals(y, null)) return false;
        if (x.GetType() != y.GetType()) return false;

        return x.Id == y.Id;
    }

    /// <inheritdoc />
    public int GetHashCode(GroupEntity obj)
    {
        // Returning the Id unchanged keeps hashing consistent with Equals, which compares only Id;
        // a null obj throws.
        return obj.Id;
    }
}
