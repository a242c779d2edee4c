/*
 * Thrown by validation steps after they record warnings on scope.Result.
 */
namespace Vallalin.SharedLogic.HostValidation.Exceptions;

internal class HostValidationWarningException : HostValidationException
{
}
