/*
 * Returns the software attached to a host as API models, but only to users allowed to work with
 * that host. The host is looked up through HostService, and a missing host raises a not-found
 * exception. A user with neither the device operator nor the device admin permission on the host
 * gets a permission exception. Each attached software item is converted one at a time with
 * ToSoftwareModel.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using Vallalin.Common.ApiModels;
using Vallalin.Common.Exceptions;
using Vallalin.Common.ApiModels.User;
using Vallalin.Common.Obac;
using Vallalin.Dal.Repositories.DeviceProfile;
using Vallalin.SharedLogic.Extensions;
using Vallalin.SharedLogic.Permissions;
using Selrelio.OBAC.Core.Config;

namespace Vallalin.SharedLogic.Services
{
    public class SoftwareService
    {
        private readonly HostService _hostService;
        private readonly IDeviceProfileRepository _deviceProfileRepository;
        private readonly IObacConfiguration _obacConfiguration;

        public SoftwareService(HostService hostService, IDeviceProfileRepository deviceProfileRepository, IObacConfiguration obacConfiguration)
        {
            _hostService = hostService;
            _deviceProfileRepository = deviceProfileRepository;
            _obacConfiguration = obacConfiguration;
        }

        public async Task<IEnumerable<SoftwareModel>> GetAttachedSoftware(int hostId, UserModel user)
        {
            var host = await _hostService.GetHostById(hostId);
            if (host != null)
            {
                // The admin permission is checked only when the operator check fails, because ||
                // stops at the first true result.
                if (await _obacConfiguration.HasPermissionOnHost(user.Id, host, _hostService, ObacPermissions.PermissionDeviceOperator) ||
                    await _obacConfiguration.HasPermissionOnHost(user.Id, host, _hostService, ObacPermissions.PermissionDeviceAdmin))
                {
                    var softwareList = await _hostService.GetAttachedSoftware(host.Id);

                    var result = new List<SoftwareModel>();
                    foreach (var software in softwareList)
                    {
                        result.Add(await software.ToSoftwareModel(_deviceProfileRepository, _hostService));
                    }

                    return result;
                }

                throw new VallalinPermissionException("Permission denied on host");
            }

            throw new VallalinNotFoundException($"Host with id {hostId} not found");
        }
    }
}
