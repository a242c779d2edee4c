/*
 * Warns when the host's own addresses coincide, or when other stored hosts share its IP address.
 * Both checks run before a single HostValidationWarningException, so both warnings can be
 * recorded. Nothing is checked when IpAddress is empty.
 */
using System.Linq;
using System.Threading.Tasks;
using Vallalin.SharedLogic.Extensions;
using Vallalin.SharedLogic.HostValidation.Exceptions;
using Vallalin.SharedLogic.Services;

namespace Vallalin.SharedLogic.HostValidation.Steps;

internal class IpUniqueValidationStep : IValidationStep
{
    private readonly HostService _hostService;
    
    public ValidationStep Step => ValidationStep.IpUnique;
    
    public IpUniqueValidationStep(HostService hostService)
    {
        _hostService = hostService;
    }
    
    public async Task Validate(HostValidationScope scope)
    {
        if (!string.IsNullOrEmpty(scope.HostEntity.IpAddress))
        {
            bool warningDetected = false;
            
            // && binds tighter than ||, so the third test requires ControllerIp2 == SantricityIp
            // and a non-empty ControllerIp2. Two empty secondary addresses therefore do not count
            // as a match.
            if (scope.HostEntity.IpAddress == scope.HostEntity.ControllerIp2 ||
                scope.HostEntity.IpAddress == scope.HostEntity.SantricityIp || 
                scope.HostEntity.ControllerIp2 == scope.HostEntity.SantricityIp &&
                !string.IsNullOrEmpty(scope.HostEntity.ControllerIp2))
            {
                scope.Result.Warnings.Add("Обнаружены совпадения IP адресов. Выполните проверку");
                scope.IsAnyTransientErrorOrWarning = true;

                warningDetected = true;
            }

            var hosts = await _hostService.GetByIp(scope.HostEntity.IpAddress).ConfigureAwait(false);

            // A new host (Id 0) is not stored yet, so any match is a duplicate. A stored host can
            // find itself, so it needs more than one match.
            bool duplicatedIp = scope.HostEntity.Id == 0
                ? hosts.Any()
                : hosts.Count > 1;

            if (duplicatedIp)
            {
                var hostsExceptCurrent = hosts.Where(x => x.Id != scope.HostEntity.Id).ToList();
                // Singular wording is used for exactly one other host, plural otherwise. Example:
                // hosts named A with serial S1, and one with only serial S2, append " A, S1; S2".
                // A host with neither name nor serial adds only its separator.
                var warning = hostsExceptCurrent.Count == 1 
                    ? "Сетевой адрес " + scope.HostEntity.IpAddress + " задан для устройства" 
                    : "Сетевой адрес " + scope.HostEntity.IpAddress + " задан для устройств"; 

                for (int j = 0; j < hostsExceptCurrent.Count; j++)
                {
                    if (j > 0)
                    {
                        warning += ";";
                    }
                    
                    var host = hostsExceptCurrent[j];
                    if (!string.IsNullOrWhiteSpace(host.Model.Name))
                    {
                        warning += " " + host.Model.Name;
                    }

                    if (!string.IsNullOrWhiteSpace(host.SerialNumber))
                    {
                        if (!string.IsNullOrWhiteSpace(host.Model.Name))
                        {
                            warning += ", " + host.SerialNumber;
                        }
                        else
                        {
                            warning += " " + host.SerialNumber;
                        }
                    }
                }
                
                scope.Result.Warnings.Add(warning);
                scope.IsAnyTransientErrorOrWarning = true;
                
                warningDetected = true;
            }

            if (warningDetected)
            {
                throw new HostValidationWarningException();
            }
        }
    }
}
