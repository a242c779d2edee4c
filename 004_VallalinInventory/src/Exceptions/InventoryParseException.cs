using Vallalin.Common.Exceptions;

namespace Vallalin.Inventory.Exceptions
{
    /// <summary>
    /// Raised when an inventory description cannot be parsed.
    /// </summary>
    public class InventoryParseException : VallalinException
    {
        /// <summary>
        /// Passes null to the base, so no inner exception.
        /// </summary>
        public InventoryParseException(string reason)
            : base(reason, null)
        { }
    }
}
