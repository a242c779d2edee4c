using System;

namespace Selrelio.OBAC.Core.Hierarchy
{
    /// <summary>
    /// Anything permissions can be granted on: its object type and its id within that type.
    /// </summary>
    public interface IEntry
    {
        int Id { get; }
        Guid Type { get; }
    }
}
