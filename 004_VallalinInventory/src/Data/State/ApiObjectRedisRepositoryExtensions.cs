/*
 * Removes a child device's entry from its parent host's state JSON stored in Redis, searching the
 * JBOD list or the software list according to the child's host type. The JSON is written back only
 * when an entry was actually removed.
 */
using Vallalin.Dal.DB;
using Vallalin.Dal.DB.Entities;
using Vallalin.Dal.Redis.Repositories;
using System.Threading.Tasks;
using System.Linq;

namespace Vallalin.Inventory.Data.State
{
    public static class ApiObjectRedisRepositoryExtensions
    {
        public static async Task RemoveChildStateJsonFromParentHostStateJson(this StateJsonRedisRepository stateJsonRedisRepository, HostEntity parentHost, HostEntity childHost)
        {
            var stateJson = await stateJsonRedisRepository.GetStateJson(parentHost.Id);
            var stateInfo = StateInfo.FromJson(stateJson, false);

            StateInfo childStateJson = null;

            // Children of any other host type match neither branch, so nothing is removed or
            // saved.
            if (childHost.Model.HostType.Name == HostTypeNames.JBOD)
            {
                // Only the first entry whose device id matches is removed; any later duplicate
                // stays.
                childStateJson = stateInfo.Jbods.FirstOrDefault(x => x.Device.Id == childHost.Id);
                if (childStateJson != null)
                {
                    stateInfo.Jbods.Remove(childStateJson);
                }
            }
            else if (childHost.Model.HostType.Name == HostTypeNames.Software)
            {
                childStateJson = stateInfo.SoftwareList.FirstOrDefault(x => x.Device.Id == childHost.Id);
                if (childStateJson != null)
                {
                    stateInfo.SoftwareList.Remove(childStateJson);
                }
            }

            if (childStateJson != null)
            {
                await stateJsonRedisRepository.SaveSafe(parentHost.Id, stateInfo.ToJson(false, null));
            }
        }
    }
}
