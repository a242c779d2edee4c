/*
 * Manages integration accounts stored in the repository and keeps a matching RADIUS user in step
 * with each one. Reads turn entities into models through HostService. Writes change the database
 * first and then call the RADIUS user provider; if that call throws, they undo the database
 * change, log the error and raise VallalinBadRequestException. After a successful create or
 * update, HostService.UpdateAccountOnHostsAsync moves the account between the old and new sets of
 * host ids.
 */
using log4net;
using Vallalin.Common.ApiModels.Integration;
using Vallalin.Common.Cryptography;
using Vallalin.Common.Exceptions;
using Vallalin.Dal.Repositories.IntegrationAccount;
using Vallalin.Radius.Protocol;
using Vallalin.Radius.Services;
using Vallalin.SharedLogic.Extensions;

namespace Vallalin.SharedLogic.Services;

public class IntegrationAccountService
{
    private readonly IntegrationAccountRepository _repository;
    private readonly HostService _hostService;
    private readonly IEncryptor _encryptor;
    private readonly IRadiusUserProvider _radiusUserProvider;
    private readonly IRadiusConfigurationService _radiusConfigurationService;

    private readonly ILog _log = LogManager.GetLogger( typeof(IntegrationAccountService) );

    public IntegrationAccountService(
        IntegrationAccountRepository repository,
        HostService hostService,
        IEncryptor encryptor,
        IRadiusUserProvider radiusUserProvider,
        IRadiusConfigurationService radiusConfigurationService )
    {
        _repository = repository;
        _hostService = hostService;
        _encryptor = encryptor;
        _radiusUserProvider = radiusUserProvider;
        _radiusConfigurationService = radiusConfigurationService;
    }


    /// <summary>
    /// Converts accounts one at a time, awaiting each conversion, so the result keeps the
    /// repository's order; an empty repository gives an empty list.
    /// </summary>
    public async Task<IEnumerable<IntegrationAccountModel>> GetAll()
    {
        var accounts = await _repository.GetAll().ConfigureAwait( false );
        var result = new List<IntegrationAccountModel>();

        foreach ( var account in accounts )
        {
            result.Add( await account.ToModel( _hostService ) );
        }

        return result;
    }

    public async Task<IntegrationAccountModel?> Get( int integrationAccountId )
    {
        var integration = await _repository.Get( integrationAccountId ).ConfigureAwait( false );
        if ( integration != null )
        {
            return await integration.ToModel( _hostService );
        }

        return null;
    }

    /// <summary>
    /// Returns the stored password run through the encryptor's Decrypt, or null when no account has
    /// this id.
    /// </summary>
    public async Task<string?> GetPassword( int integrationAccountId )
    {
        var accountEntity = await _repository.Get( integrationAccountId ).ConfigureAwait( false );
        if ( accountEntity != null )
        {
            return _encryptor.Decrypt( accountEntity.Password );
        }

        return null;
    }

    /// <summary>
    /// Looks the account up through its host rather than the account repository; returns null both
    /// when the host is missing and when it has no integration account.
    /// </summary>
    public async Task<IntegrationAccountModel?> GetByHostId( int hostId )
    {
        var host = await _hostService.GetHostById( hostId );

        if ( host?.IntegrationAccount != null)
        {
            return await host.IntegrationAccount.ToModel(_hostService);
        }

        return null;
    }


    public async Task<IntegrationAccountModel> Create(IntegrationAccountModel integrationAccount)
    {
        var integrationAccountEntity = integrationAccount.ToEntity();
        // A Guid supplied by the caller is kept; only an empty one is replaced with a new one.
        if (integrationAccountEntity.Guid == Guid.Empty)
        {
            integrationAccountEntity.Guid = Guid.NewGuid();
        }

        var created = await _repository.Create(integrationAccountEntity);

        // The server address and shared secret used to create the RADIUS user come from the RADIUS
        // server configuration.
        var radiusConfig = await _radiusConfigurationService.GetServerConfigurationAsync(CancellationToken.None);
        try
        {
            await _radiusUserProvider.CreateUserAsync(created.ToRadiusUser(_encryptor), new RadiusServerAddress
            {
                Ip = radiusConfig.Ip,
                Port = radiusConfig.Port
            }, radiusConfig.Secret);
        }
        catch (Exception e)
        {
            var msg = "Error occured on radius user '" + integrationAccount.Login + "' creation.";
            _log.Error(msg, e);
            // Rollback: the record just created is removed, so the account does not stay in the
            // database without its RADIUS user.
            await _repository.Delete(created.Id);

            throw new VallalinBadRequestException(msg);
        }
       
        // A new account is on no hosts yet, so every id in newHostIds counts as added; null
        // HostIds means no hosts.
        var currentHostIds = Array.Empty<int>();
        var newHostIds = integrationAccount.HostIds ?? Array.Empty<int>();
        await _hostService.UpdateAccountOnHostsAsync(created, currentHostIds, newHostIds);

        var model = await created.ToModel(_hostService);
        return model;
    }

    public async Task<IntegrationAccountModel?> Update(IntegrationAccountModel integration)
    {
        var integrationAccountEntity = integration.ToEntity();
        if (integrationAccountEntity.Guid == Guid.Empty)
        {
            throw new VallalinBadRequestException("Guid is missing");
        }

        // Read before the update so the old values stay available: the old login names the RADIUS
        // user to update, the whole record is written back on failure, and its host ids form the
        // current set.
        var account = await _repository.Get(integration.Id).ConfigureAwait(false);

        var updated = await _repository.Update(integrationAccountEntity).ConfigureAwait(false);
        if (updated != null)
        {
            try
            {
                await _radiusUserProvider.UpdateUserAsync(account.Login, updated.ToRadiusUser(_encryptor), CancellationToken.None);
            }
            catch (Exception e)
            {
                var msg = "Error occured on radius user '" + account.Login + "' update.";
                _log.Error(msg, e);

                // The stored password is run through Decrypt before the record read earlier is
                // written back through Update.
                account.Password = _encryptor.Decrypt(account.Password); 
                await _repository.Update(account).ConfigureAwait(false);

                throw new VallalinBadRequestException(msg);
            }

            // Current host ids come from the entity read before the update, new ones from the
            // request; null HostIds in the request is treated as an empty set.
            var currentHostIds = (await account.ToModel(_hostService)).HostIds;
            var newHostIds = integration.HostIds ?? Array.Empty<int>();
            await _hostService.UpdateAccountOnHostsAsync(updated, currentHostIds, newHostIds);

            return await updated.ToModel(_hostService);
        }

        // Null when the repository update returns null; RADIUS and the host links are then left
        // untouched.
        return null;
    }

    public async Task<IntegrationAccountModel?> Delete(int integrationId)
    {
        IntegrationAccountModel? result = null;

        // The database record is deleted first; the returned entity is kept so it can be
        // recreated, with its stored password run through Decrypt, if the RADIUS delete throws.
        var deleted = await _repository.Delete(integrationId).ConfigureAwait(false);
        if (deleted != null)
        {

            try
            {
                await _radiusUserProvider.DeleteUserAsync(deleted.Login);
            }
            catch (Exception e)
            {
                var msg = "Error occured on radius user '" + deleted.Login + "' delete.";
                _log.Error(msg, e);

                deleted.Password = _encryptor.Decrypt(deleted.Password); 
                await _repository.Create(deleted).ConfigureAwait(false);

                throw new VallalinBadRequestException(msg);
            }

            // The result stays null when no record had this id.
            result = await deleted.ToModel(_hostService);
        }

        return result;
    }
}
