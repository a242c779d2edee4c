/*
 * Puts a host into service or not-monitored state in Redis. It loads the stored state JSON,
 * empties its inventory collections and blocks, sets the monitoring status and saves the JSON. It
 * then saves a matching host status record with an empty string.
 */
using System.Threading.Tasks;
using Vallalin.Common.Enums;
using Vallalin.Dal.DB.Entities;
using Vallalin.Dal.Redis.Data;
using Vallalin.Dal.Redis.Repositories;
using Vallalin.Inventory.Data.State;
using Newtonsoft.Json.Linq;

namespace Vallalin.SharedLogic.Types

{
    public static class StateJsonUpdater
    {
        public static async Task UpdateStateJson(
            StateJsonRedisRepository stateJsonRedisRepository,
            HostStatusRepository hostStatusRepository,
            HostEntity host,
            string mode)
        {
            // Only the exact string "SERVICE" selects Service; any other value, including
            // "service" or null, gives NotMonitored.
            var status = mode == "SERVICE" ? HostStatus.Service : HostStatus.NotMonitored;

            var stateJson = await stateJsonRedisRepository.GetStateJson(host.Id);
            var stateInfo = StateInfo.FromJson(stateJson, false);

            stateInfo.Jbods.Clear();
            stateInfo.Modules.Clear();
            stateInfo.SoftwareList.Clear();

            stateInfo.ListBlocks.Clear();
            stateInfo.ObjectBlocks.Clear();

            stateInfo.Monitoring.DeviceStatus = status;
            
            await stateJsonRedisRepository.SaveSafe(host.Id, stateInfo.ToJson());
            await hostStatusRepository.Save(new HostStatusData(host.Id, status, string.Empty));
        }
    }
}
