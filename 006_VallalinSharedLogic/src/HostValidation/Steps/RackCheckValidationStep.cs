/*
 * Warns when a host that is not a module lacks a rack or a position in the rack. Modules skip the
 * check, and the step otherwise completes synchronously.
 */
using Vallalin.SharedLogic.HostValidation.Exceptions;
using System.Threading.Tasks;
using Vallalin.Common.Types;

namespace Vallalin.SharedLogic.HostValidation.Steps;

internal class RackCheckValidationStep : IValidationStep
{
    public ValidationStep Step => ValidationStep.RackCheck;
    
    public Task Validate(HostValidationScope scope)
    {
        if (scope.HostEntity.Model.FormFactor != FormFactor.Module)
        {
            if ((scope.HostEntity.RackId is null || scope.HostEntity.PositionInRack is null))
            {
                scope.Result.Warnings.Add("Не указана стойка или позиция устройства в стойке");
                scope.IsAnyTransientErrorOrWarning = true;

                throw new HostValidationWarningException();
            }
        }

        return Task.CompletedTask;
    }
}
