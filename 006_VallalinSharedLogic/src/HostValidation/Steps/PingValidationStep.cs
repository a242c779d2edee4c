/*
 * Pings the host and turns an unreachable address, or a reply with no data, into an error through
 * scope.HandleError. Storage hosts get a message naming which of their two controller addresses
 * failed.
 */
using System.Text;
using System.Threading.Tasks;
using Vallalin.Common.Enums;
using Vallalin.Dal.DB.Entities;
using Vallalin.SharedLogic.Extensions;
using Vallalin.SharedLogic.Polling.Ping;
using Vallalin.SharedLogic.Services;

namespace Vallalin.SharedLogic.HostValidation.Steps;

internal class PingValidationStep : IValidationStep
{
    private readonly PingService _pingService;
    
    public ValidationStep Step => ValidationStep.Ping;
    
    public PingValidationStep(PingService pingService)
    {
        _pingService = pingService;
    }
    
    public async Task Validate(HostValidationScope scope)
    {
        var pingResult = await PingExecutor
            .Ping(_pingService, scope.HostEntity, scope.HostInfo).ConfigureAwait(false);

        if (!pingResult.Available)
        {
            // The type name must equal "storage" exactly; every other host type gets the
            // single-address message.
            if (scope.HostEntity.Model.HostType.Name != "storage")
            {
                var error = "Ошибка добавления устройства. Указанный сетевой адрес " + scope.HostEntity.IpAddress + " - не отвечает. Выполните проверку указанного сетевого адреса.";

                scope.HandleError(error);
            }
            else
            {
                var sb = new StringBuilder();
                sb.Append("Ошибка добавления устройства. ");

                int count = 0;
                string? ip = null;
                    
                // PingDetails is keyed by property name ("IpAddress", "ControllerIp2"), and false
                // means no reply. A missing key or an empty address is not counted.
                if (!string.IsNullOrEmpty(scope.HostEntity.IpAddress) &&
                    pingResult.PingDetails.ContainsKey(nameof(scope.HostEntity.IpAddress)) &&
                    pingResult.PingDetails[nameof(scope.HostEntity.IpAddress)] == false)
                {
                    ip = scope.HostEntity.IpAddress;
                    count++;
                }
                    
                if (!string.IsNullOrEmpty(scope.HostEntity.ControllerIp2) &&
                    pingResult.PingDetails.ContainsKey(nameof(scope.HostEntity.ControllerIp2)) &&
                    pingResult.PingDetails[nameof(scope.HostEntity.ControllerIp2)] == false)
                {
                    // ??= keeps the first failing address. So ip is IpAddress when both fail, and
                    // ControllerIp2 when only it fails.
                    ip ??= scope.HostEntity.ControllerIp2;
                    count++;
                }

                // With count 0, unavailable yet neither detail marked failed, only the generic
                // prefix is reported.
                switch (count)
                {
                    case 1:
                        sb.Append($"Указанный сетевой адрес {ip} - не отвечает. Выполните проверку указанного сетевого адреса.");
                        break;

                    case 2:
                        sb.Append($"Указанные сетевые адреса {scope.HostEntity.IpAddress}, {scope.HostEntity.ControllerIp2} - не отвечает. Выполните проверку указанных сетевых адресов.");
                        break;
                }

                var err = sb.ToString();
                scope.HandleError(err);
            }
        }
        else if(pingResult.NoData)
        {
            // Reached only when the ping succeeded but reported no data.
            var error = $"Ошибка {HostStatus.NoData}. Невозможно сохранить информацию об устройстве.";

            scope.HandleError(error);
        }
    }
}
