/*
 * Subtype of HostValidationException with no members of its own.
 */
namespace Vallalin.SharedLogic.HostValidation.Exceptions;

internal class HostValidationProfileAutoDetectionErrorException : HostValidationException
{
}
