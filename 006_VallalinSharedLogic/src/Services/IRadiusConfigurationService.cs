/*
 * Reads the RADIUS server configuration and saves its address and secret through separate calls,
 * each requiring a cancellation token.
 */
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Vallalin.Common.ApiModels.Radius;
using Vallalin.Dal.DB.Entities;

namespace Vallalin.SharedLogic.Services;

public interface IRadiusConfigurationService
{
    Task<ServerConfigurationModel> GetServerConfigurationAsync(CancellationToken cancellationToken);
    Task SaveServerAddressAsync(ServerAddressModel serverAddress, CancellationToken cancellationToken);
    /// <summary>
    /// The secret is saved on its own, separately from the address.
    /// </summary>
    Task SaveServerSecretAsync(string secret, CancellationToken cancellationToken);
}
