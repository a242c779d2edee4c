/*
 * Error-level validation failure, thrown by the data-collection step when an attribute value
 * cannot be obtained.
 */
namespace Vallalin.SharedLogic.HostValidation.Exceptions;

internal class HostValidationErrorException : HostValidationException
{
}
