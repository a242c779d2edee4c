// The parser and transformations throw and catch this class under the name ParseException.
global using ParseException = Vallalin.Inventory.Exceptions.InventoryParseException;
using Vallalin.Common.Exceptions;

namespace Vallalin.Inventory.Exceptions
{
    /// <summary>
    /// Raised when an inventory description cannot be parsed.
    /// </summary>
    public class InventoryParseException : VallalinException
    {
        public InventoryParseException(string reason, Exception innerException = null)
            : base(reason, innerException)
        { }
    }
}
