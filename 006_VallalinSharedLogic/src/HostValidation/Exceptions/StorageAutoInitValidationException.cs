/*
 * Validation failure carrying a message, which the data-collection step passes to HandleError.
 */
namespace Vallalin.SharedLogic.HostValidation.Exceptions;

internal class StorageAutoInitValidationException : HostValidationException
{
    public StorageAutoInitValidationException(string message) : base(message)
    {
    }
}
