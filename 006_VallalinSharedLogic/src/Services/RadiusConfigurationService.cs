/*
 * Keeps the RADIUS server's address, port and shared secret in one JSON settings row and pushes
 * each change to the running RADIUS server through the configuration provider. Both save methods
 * follow the same order: validate the input, read the current configuration (or a built-in default
 * when no row exists), write the changed values to the database, then apply them to the provider.
 * If the provider call fails, the previous values are written back and the provider error is
 * rethrown as a VallalinException. If that write-back also fails, its own error is thrown instead.
 * Invalid input raises a bad-request exception before anything is read or written.
 */
using Vallalin.Common.ApiModels.Radius;
using Vallalin.Common.Exceptions;
using Vallalin.Common;
using Vallalin.Dal.DB.Entities;
using Vallalin.Dal.Repositories.Settings;
using log4net;
using Newtonsoft.Json;
using System.Net;
using Vallalin.Radius.Protocol;
using Vallalin.Radius.Services;

namespace Vallalin.SharedLogic.Services;

internal class RadiusConfigurationService : IRadiusConfigurationService
{
    private static readonly ILog Log = LogManager.GetLogger(typeof(RadiusConfigurationService));

    /// <summary>
    /// Settings key under which the serialized configuration is stored; both the read path and the
    /// write path look the row up by it.
    /// </summary>
    public static readonly string RadiusServerSettings = "RadiusServerSettings";

    private readonly SettingsRepository _settingsRepository;
    private readonly IRadiusServerConfigurationProvider _radiusServerConfigurationProvider;

    public RadiusConfigurationService(SettingsRepository settingsRepository, IRadiusServerConfigurationProvider radiusServerConfigurationProvider)
    {
        _settingsRepository = settingsRepository;
        _radiusServerConfigurationProvider = radiusServerConfigurationProvider;
    }

    public async Task SaveServerAddressAsync(ServerAddressModel serverAddress, CancellationToken cancellationToken)
    {
        Validate(serverAddress);

        // get from db
        var config = await GetServerConfigurationAsync(cancellationToken);
        // The previous values are kept so the database row can be restored if the provider rejects
        // the new address.
        var prevIp = config.Ip;
        var prevPort = config.Port;

        // set new ip and port
        config.Ip = serverAddress.Ip;
        config.Port = serverAddress.Port;

        // save to db
        try
        {
            // The database is written before the provider is called, so a failure here ends the
            // method before the running server is touched.
            await SaveServerConfigurationInternalAsync(config);
        }
        catch (Exception e)
        {
            var msg = $"Error occured on save radius server configuration to db.";
            Log.Error(msg, e);
            throw new VallalinException(msg, e);
        }

        // set to radius server service
        try
        {
            await _radiusServerConfigurationProvider.SetAddressAsync(new RadiusServerAddress
            {
                Ip = serverAddress.Ip,
                Port = serverAddress.Port
            }, cancellationToken);
        }
        catch (Exception e)
        {
            var msg = $"Error occured on set radius server address";
            Log.Error(msg, e);

            // rollback
            try
            {
                config.Ip = prevIp;
                config.Port = prevPort;
                // Writes back the whole configuration object with the old address restored; its
                // secret was never changed, so it is stored as it was read.
                await SaveServerConfigurationInternalAsync(config);
            }
            catch (Exception exception)
            {
                msg = $"Error occured on rollback radius server address change.";
                Log.Error(msg, exception);
                throw new VallalinException(msg, exception);
            }

            // Reached only when the rollback succeeded; msg still holds the provider error text,
            // so the caller gets the original provider exception wrapped.
            throw new VallalinException(msg, e);
        }
    }

    /// <summary>
    /// Same sequence as SaveServerAddressAsync, but only the secret changes; the address in the
    /// stored row is kept as it is.
    /// </summary>
    public async Task SaveServerSecretAsync(string secret, CancellationToken cancellationToken)
    {
        ValidateSecret(secret);

        // get from db
        var config = await GetServerConfigurationAsync(cancellationToken);
        var prevSecret = config.Secret;

        config.Secret = secret;

        // save to db
        try
        {
            await SaveServerConfigurationInternalAsync(config);
        }
        catch (Exception e)
        {
            var msg = $"Error occured on save radius server configuration to db.";
            Log.Error(msg, e);
            throw new VallalinException(msg, e);
        }

        // set to radius server service
        try
        {
            await _radiusServerConfigurationProvider.SetSecretAsync(secret, cancellationToken);
        }
        catch (Exception e)
        {
            var msg = $"Error occured on set radius server secret.";
            Log.Error(msg, e);

            // rollback
            try
            {
                config.Secret = prevSecret;
                await SaveServerConfigurationInternalAsync(config);
            }
            catch (Exception exception)
            {
                msg = $"Error occured on rollback radius server secret change.";
                Log.Error(msg, exception);
                throw new VallalinException(msg, exception);
            }

            throw new VallalinException(msg, e);
        }
    }

    public async Task<ServerConfigurationModel> GetServerConfigurationAsync(CancellationToken cancellationToken)
    {
        // The repository is called with CancellationToken.None, so the caller's token does not
        // cancel this read.
        var settings = await _settingsRepository.Get(RadiusServerSettings, CancellationToken.None);
        if (settings == null)
        {
            // With no stored row the defaults are returned but not saved; the first successful
            // save creates the row.
            return GetDefaultConfiguration();
        }

        try
        {
            // A deserialization error is logged and wrapped, and the stored row is left unchanged.
            return JsonConvert.DeserializeObject<ServerConfigurationModel>(settings.Value);
        }
        catch (Exception e)
        {
            var msg = "Error occured on deserialize radius configuration from raw string";
            Log.Error(msg, e);
            throw new VallalinException(msg, e);
        }
    }

    /// <summary>
    /// Acts as an upsert: the row is fetched again by key, or a new entity with that key is
    /// created, and its Value is replaced by the freshly serialized configuration.
    /// </summary>
    private async Task SaveServerConfigurationInternalAsync(ServerConfigurationModel serverConfiguration)
    {
        var raw = JsonConvert.SerializeObject(serverConfiguration);
        var settings = await _settingsRepository.Get(RadiusServerSettings, CancellationToken.None) ?? new SettingsEntity
        {
            Key = RadiusServerSettings
        };
        settings.Value = raw;
        await _settingsRepository.Save(settings);
    }

    #region Validation

    /// <summary>
    /// Checks a full configuration: null is rejected first, then IP, port and secret in that order,
    /// so the first failing field decides the message.
    /// </summary>
    private static void Validate(ServerConfigurationModel serverConfiguration)
    {
        if (serverConfiguration == null)
        {
            throw new VallalinBadRequestException("Конфигурация сервера не задана");
        }

        ValidateIp(serverConfiguration.Ip);
        ValidatePort(serverConfiguration.Port);
        ValidateSecret(serverConfiguration.Secret);
    }

    private static void Validate(ServerAddressModel serverAddress)
    {
        if (serverAddress == null)
        {
            throw new VallalinBadRequestException("Адресс сервера не задана");
        }

        ValidateIp(serverAddress.Ip);
        ValidatePort(serverAddress.Port);
    }

    private static void ValidateSecret(string secret)
    {
        if (string.IsNullOrWhiteSpace(secret))
        {
            throw new VallalinBadRequestException("Секрет сервера не задан");
        }
    }

    /// <summary>
    /// Only negative numbers are rejected; 0 passes, and no upper limit is checked here.
    /// </summary>
    private static void ValidatePort(int port)
    {
        if (port < 0)
        {
            throw new VallalinBadRequestException("Порт должен быть больше или равен 0");
        }
    }

    private static void ValidateIp(string ipAddress)
    {
        if (string.IsNullOrWhiteSpace(ipAddress))
        {
            throw new VallalinBadRequestException("Ip сервера не задан");
        }

        if (!IPAddress.TryParse(ipAddress, out _))
        {
            throw new VallalinBadRequestException("Ip сервера не соответствует форматам ipv4/ipv6");
        }
    }

    #endregion

    /// <summary>
    /// Fallback used when no settings row exists: the loopback address, port 1812 (the standard
    /// RADIUS authentication port) and a fixed secret.
    /// </summary>
    private static ServerConfigurationModel GetDefaultConfiguration() =>
            new ServerConfigurationModel
            {
                Ip = "127.0.0.1",
                Port = 1812,
                Secret = "testing123"
            };
}
