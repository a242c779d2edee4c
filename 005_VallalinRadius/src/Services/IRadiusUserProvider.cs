/*
 * Declares two contracts: one sets the RADIUS server's address and secret, the other manages users
 * by username through create, batch restore, update, load, delete and list operations.
 */
using Vallalin.Radius.Protocol;

namespace Vallalin.Radius.Services;

public interface IRadiusServerConfigurationProvider
{
    /// <summary>
    /// These cancellation tokens are required, unlike the optional ones in IRadiusUserProvider.
    /// </summary>
    Task SetAddressAsync(RadiusServerAddress serverAddress, CancellationToken cancellationToken);

    Task SetSecretAsync(string secret, CancellationToken cancellationToken);
}

public interface IRadiusUserProvider
{
    /// <summary>
    /// Only creation takes the server address and secret along with the user.
    /// </summary>
    public Task CreateUserAsync(RadiusUser user, RadiusServerAddress serverAddress,
        string secret, CancellationToken cancellationToken = default);

    public Task RestoreUsersAsync(RadiusUser[] users, CancellationToken cancellationToken = default);

    /// <summary>
    /// The username argument selects the stored user, and the RadiusUser carries its new data.
    /// </summary>
    public Task UpdateUserAsync(string username, RadiusUser user, CancellationToken cancellationToken = default);

    public Task<RadiusUser> LoadUserAsync(string username, CancellationToken cancellationToken = default);

    public Task DeleteUserAsync(string username, CancellationToken cancellationToken = default);

    public Task DeleteAllUserAsync(CancellationToken cancellationToken = default);

    public Task<List<RadiusUser>> GetAllAsync(CancellationToken cancellationToken = default);
}
