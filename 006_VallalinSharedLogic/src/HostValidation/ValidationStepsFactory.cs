using System;
using System.Collections.Generic;
using System.Linq;
using Vallalin.SharedLogic.HostValidation.Steps;

namespace Vallalin.SharedLogic.HostValidation;

/// <summary>
/// Gives a fresh set of the registered validation steps for one run, in the order of ValidationStep.
/// </summary>
internal class ValidationStepsFactory
{
    private readonly Func<IEnumerable<IValidationStep>> _steps;

    public ValidationStepsFactory(Func<IEnumerable<IValidationStep>> steps)
    {
        _steps = steps;
    }

    public Queue<IValidationStep> Create() => new(_steps().OrderBy(x => x.Step));
}
