/*
 * Lets sets and lookups treat model parameter rows as duplicates when their block, variable,
 * index, string index and host all match. The hash combines those same five values, so any two
 * items that compare equal also hash alike.
 */
using Vallalin.Dal.DB.Entities;
using System;
using System.Collections.Generic;

namespace Vallalin.Dal.Comparers;

/// <inheritdoc />
public class DeviceModelParameterEntityComparer : IEqualityComparer<DeviceModelParameterEntity>
{
    /// <inheritdoc />
    public bool Equals(DeviceModelParameterEntity x, DeviceModelParameterEntity y)
    {
        if (ReferenceEquals(x, y)) return true;
        if (ReferenceEquals(x, null)) return false;
        if (ReferenceEquals(y, null)) return false;
        // Runtime types must match exactly, so a subclass instance never equals a base-type
        // instance that has the same key values.
        if (x.GetType() != y.GetType()) return false;

        return x.BlockId == y.BlockId 
               && x.VariableId == y.VariableId 
               && x.Index == y.Index
               && x.StringIndex == y.StringIndex
               && x.HostId == y.HostId;
    }

    /// <inheritdoc />
    public int GetHashCode(DeviceModelParameterEntity obj)
    {
        // A null obj throws here, because its members are read without a check.
        return HashCode.Combine(obj.BlockId, obj.VariableId, obj.Index, obj.StringIndex, obj.HostId);
    }
}
