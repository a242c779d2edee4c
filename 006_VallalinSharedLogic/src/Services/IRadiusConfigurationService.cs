using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Vallalin.Common.ApiModels.Radius;
using Vallalin.Common.Constants;
using Vallalin.Common.Wibs.Json;
using Vallalin.Dal.DB.Entities;
using Vallalin.Dal.Repositories.Configurations;
using Vallalin.Radius.Client;

namespace Vallalin.SharedLogic.Services;

public interface IRadiusConfigurationService
{
    /// <summary>
    /// Reads the stored RADIUS server settings as one model.
    /// </summary>
    Task<ServerConfigurationModel> GetServerConfigurationAsync(CancellationToken cancellationToken);
    Task SaveServerAddressAsync(ServerAddressModel serverAddress, CancellationToken cancellationToken);
    /// <summary>
    /// The secret is saved apart from the server address, so each can change without resending the
    /// other.
    /// </summary>
    Task SaveServerSecretAsync(string secret, CancellationToken cancellationToken);
}
