using System;
using System.Threading.Tasks;
using Vallalin.Common.Enums;
using Vallalin.Common.ServiceInterfaces;
using Vallalin.SharedLogic.HostValidation;
using Vallalin.SharedLogic.HostValidation.Exceptions;

namespace Vallalin.SharedLogic.Polling
{
    /// <summary>
    /// Opens the web-service session of an E-Series storage (a host read through the SANtricity or
    /// REST NetApp API) before its data is collected; a storage that cannot be read there fails the
    /// validation with the web service's message.
    /// </summary>
    internal class StorageESeriesInitializer
    {
        private readonly INetAppRunner _netAppRunner;

        public StorageESeriesInitializer(INetAppRunner netAppRunner)
        {
            _netAppRunner = netAppRunner;
        }

        public async Task Initialize(HostValidationScope scope)
        {
            if (scope.HostInfo.NetAppApi is not (NetAppApi.SANTRICITY_V1 or NetAppApi.SANTRICITY_V2 or NetAppApi.REST))
            {
                return;
            }

            try
            {
                await _netAppRunner.RequestSystemAsync(scope.HostInfo, true).ConfigureAwait(false);
            }
            catch (Exception e)
            {
                throw new StorageAutoInitValidationException($"Не удалось подключиться к хранилищу {scope.HostInfo.Hostname}: {e.Message}");
            }
        }
    }
}
