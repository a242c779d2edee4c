/*
 * Error subtype thrown by the profile check step in auto-detect mode.
 */
namespace Vallalin.SharedLogic.HostValidation.Exceptions;

internal class HostValidationProfileCheckErrorException : HostValidationErrorException
{
}
