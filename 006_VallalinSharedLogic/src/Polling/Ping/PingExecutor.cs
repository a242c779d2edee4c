/*
 * Decides whether a host can be reached and records a per-address outcome in
 * PingResult.PingDetails. Hosts whose model uses the xmlrpc data source or the blade chassis type
 * count as available without being pinged. Other hosts are pinged on IpAddress. A storage host
 * that fails is retried on ControllerIp2. A reachable storage host whose NetApp API is rest or
 * manual also has SantricityIp pinged, and NoData is set when that address is down.
 */
using System;
using System.Threading.Tasks;
using Vallalin.Common.Enums;
using Vallalin.Common.Types;
using Vallalin.Dal.DB.Entities;
using Vallalin.SharedLogic.Services;

namespace Vallalin.SharedLogic.Polling.Ping
{

    public static class PingExecutor
    {
        /// <param name="hostEntity">Заполнять нужно поля типа IpAddress. Только при проверке хранилки по SNMP заполняется поле SantricityIp.</param>
        public static async Task<PingResult> Ping(
            PingService pingService, 
            HostEntity hostEntity,
            HostInfo hostInfo,
            Func<bool> isCancelled = null,
            int? timeoutInSeconds = null)
        {
            bool Available;
            if (hostEntity.Model.GetDataSource() == DataSource.xmlrpc ||
                hostEntity.Model.GetChassisType() == ChassisType.blade)
            {
                // The assumed availability is still written to PingDetails under "IpAddress" when
                // an address is set.
                Available = true; // по хоста с xml нет ip адреса, у него ошибки резолва, не отображалась полоса статуса
            }
            else
                Available = await pingService
                    .HostIsAvailable(hostEntity.IpAddress, hostInfo, isCancelled, timeoutInSeconds: timeoutInSeconds)
                    .ConfigureAwait(false);

            // A fresh PingResult starts with Available false, so only the reachable case needs the
            // property set.
            PingResult result = Available ? new PingResult { Available = true } : new PingResult();

            if (hostEntity.IpAddress != null)
            {
                result.PingDetails.Add("IpAddress", result.Available);
            }

            if (hostEntity.Model.HostType.Name == "storage")
            {
                // если первый ip не пингуется, то проверяем второй
                if (!result.Available && !string.IsNullOrEmpty(hostEntity.ControllerIp2))
                {
                    // The second controller's result replaces the overall availability, so a
                    // storage host reachable only through ControllerIp2 counts as available.
                    result.Available = await pingService
                        .HostIsAvailable(hostEntity.ControllerIp2, hostInfo, isCancelled, timeoutInSeconds: timeoutInSeconds)
                        .ConfigureAwait(false);
                    result.PingDetails.Add("ControllerIp2", result.Available);
                }


                // Runs only after one of the controller addresses answered; a manual option on the
                // host itself also triggers the check even when the model uses another API.
                if (result.Available && (hostEntity.Model.GetNetAppApi() == NetAppApi.rest || hostEntity.Model.GetNetAppApi() == NetAppApi.manual || hostEntity.GetNetAppOption() == NetAppApi.manual))
                {
                    bool santricityAvailable = await pingService
                        .HostIsAvailable(hostEntity.SantricityIp, hostInfo, isCancelled,
                            timeoutInSeconds: timeoutInSeconds)
                        .ConfigureAwait(false);

                    result.PingDetails.Add("SantricityIp", santricityAvailable);

                    if (!santricityAvailable)
                    {
                        // Available stays true; NoData marks a host that answers but cannot be
                        // fully polled.
                        result.NoData = true;
                    }
                }
            }

            return result;
        }

    }
}
