/*
 * Names the validation stages and defines what each stage implements.
 */
using System.Threading.Tasks;

namespace Vallalin.SharedLogic.HostValidation.Steps;

internal enum ValidationStep
{
    Ping,
    DataCollect,
    IpUnique,
    ModelCheck,
    ProfileCheck,
    RackCheck
}

internal interface IValidationStep
{
    ValidationStep Step { get; }    
    /// <summary>
    /// A stage receives the concrete HostValidationScope rather than its interface.
    /// </summary>
    Task Validate(HostValidationScope scope);
}
