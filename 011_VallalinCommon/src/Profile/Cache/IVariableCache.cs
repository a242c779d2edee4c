/*
 * Caches received data and delta data per variable and host with a timestamp. Optional index, slot
 * and string index narrow the key, and Get returns a PrevVariable.
 */
using System;

namespace Vallalin.Common.Profile.Cache;

public interface IVariableCache
{
    void AddOrUpdate( int varId, string varType, ReceivedData data, DateTime timestamp, ReceivedData deltaData,
        int hostId, int? index = null, int? slot = null, string stringIndex = null );

    PrevVariable Get( int varId, int hostId, int? index = null, int? slot = null, string stringIndex = null );
}
