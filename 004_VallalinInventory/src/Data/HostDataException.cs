using System;

namespace Vallalin.Inventory.Data
{
    /// <summary>
    /// Raise only if throwOnError specified and no any errors occured.
    /// Warnings like "managed sensor is off" should be warnings in result status message
    /// </summary>
    public class HostDataException : Exception
    {
        /// <summary>
        /// GetData catches this exception and returns empty data unless throwOnError is set.
        /// </summary>
        public HostDataException(string message)
            : base(message) { }
    }
}
