/*
 * Guards BMC account operations on a managed host and hands them to a manager obtained from a
 * factory for that host. Each public method loads the host by id, checks the caller's OBAC
 * permission on it, and refuses hosts whose collector status is Disabled, SNMPError or
 * NotInitialized before calling the manager. Reads need device operator or device admin
 * permission, while Create, Update and Delete need device admin. Update and Delete first call
 * GetAll to read the current accounts. Update also copies a changed login or password of the
 * Active account back into the host record, saves it and sends cache and host notifications.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using Vallalin.SharedLogic.Services;
using Vallalin.Common.ApiModels.Host;
using Vallalin.Common.ApiModels.User;
using Vallalin.Common.Enums;
using Vallalin.Common.Exceptions;
using Vallalin.Common.Obac;
using Vallalin.Dal.DB.Entities;
using Selrelio.OBAC.Core.Config;
using log4net;
using Vallalin.SharedLogic.Permissions;
using Vallalin.Common.Cryptography;
using Vallalin.SharedLogic.Services.HostNotification;

namespace Vallalin.SharedLogic.HostBmcAccount
{
    public class HostBmcAccountService
    {
        private readonly HostService _hostService;
        private readonly CacheInvalidationInitiatorService _cacheInvalidationInitiatorService;
        private readonly HostRedisNotificationService _hostRedisNotificationService;
        /// <summary>
        /// A new manager is requested from this factory on every operation rather than kept in a
        /// field.
        /// </summary>
        private readonly IHostBmcAccountManagerFactory _hostBmcAccountManagerFactory;
        /// <summary>
        /// Encrypts a new password of the Active account before it is written to
        /// HostEntity.ManagementPassword.
        /// </summary>
        private readonly IEncryptor _encryptor;
        private readonly IObacConfiguration _obacConfiguration;
        private readonly ILog _log = LogManager.GetLogger(typeof(HostBmcAccountService));

        public HostBmcAccountService(
            IHostBmcAccountManagerFactory hostBmcAccountManagerFactory,
            HostService hostService,
            CacheInvalidationInitiatorService cacheInvalidationInitiatorService,
            HostRedisNotificationService hostRedisNotificationService,
            IEncryptor encryptor,
            IObacConfiguration obacConfiguration)
        {
            _hostService = hostService;
            _cacheInvalidationInitiatorService = cacheInvalidationInitiatorService;
            _hostRedisNotificationService = hostRedisNotificationService;
            _hostBmcAccountManagerFactory = hostBmcAccountManagerFactory;
            _encryptor = encryptor;
            _obacConfiguration = obacConfiguration;
        }

        /// <summary>
        /// The channel is passed to the manager unchanged, and null leaves the choice to it. Throws
        /// not-found for an unknown host id, a permission error when the user lacks both operator
        /// and admin rights, and bad-request when the collector status shows no management
        /// connection.
        /// </summary>
        public async Task<HostBmcAccountsModel> GetAll(int hostId, UserModel user, int? channel = null)
        {
            var host = await _hostService.GetHostById(hostId).ConfigureAwait(false);
            if (host != null)
            {
                // The admin check runs only when the operator check fails, because ||
                // short-circuits.
                if (await _obacConfiguration.HasPermissionOnHost(user.Id, host, _hostService, ObacPermissions.PermissionDeviceOperator).ConfigureAwait(false)
                    || await _obacConfiguration.HasPermissionOnHost(user.Id, host, _hostService, ObacPermissions.PermissionDeviceAdmin).ConfigureAwait(false))
                {
                    var status = await _hostService.GetCollectorStatus(host).ConfigureAwait(false);
                    // ignoreCase is true, so "disabled" parses to HostStatus.Disabled. A string
                    // naming no HostStatus member makes Enum.Parse throw ArgumentException rather
                    // than one of the Vallalin exceptions.
                    var propertyValue = Enum.Parse<HostStatus>(status.Status, true);
                    // Every HostStatus value other than these three counts as having a working
                    // management connection.
                    if (propertyValue != HostStatus.Disabled
                        && propertyValue != HostStatus.SNMPError
                        && propertyValue != HostStatus.NotInitialized)
                    {
                        var manager = await _hostBmcAccountManagerFactory.Create(host).ConfigureAwait(false);
                        var res = await manager.GetAll(host, channel).ConfigureAwait(false);
                        return res;
                    }
                    throw new VallalinBadRequestException("Функция не доступна. Отсутствует соединение с портом управления устройства");
                }
                throw new VallalinPermissionException("Permission denied on host");
            }
            throw new VallalinNotFoundException($"Host with id={hostId} not found");
        }
        
        /// <summary>
        /// Only device admins may add an account, and whether creation works at all depends on the
        /// manager: the IPMI manager rejects it with a bad-request.
        /// </summary>
        public async Task Create(int hostId, HostBmcAccountWriteModel hostBmcAccountModel, UserModel user)
        {
            var host = await _hostService.GetHostById(hostId).ConfigureAwait(false);
            if (host != null)
            {
                if (await _obacConfiguration.HasPermissionOnHost(user.Id, host, _hostService, ObacPermissions.PermissionDeviceAdmin).ConfigureAwait(false))
                {
                    var status = await _hostService.GetCollectorStatus(host).ConfigureAwait(false);
                    var propertyValue = Enum.Parse<HostStatus>(status.Status, true);
                    if (propertyValue != HostStatus.Disabled
                        && propertyValue != HostStatus.SNMPError
                        && propertyValue != HostStatus.NotInitialized)
                    {
                        var manager = await _hostBmcAccountManagerFactory.Create(host).ConfigureAwait(false);
                        await manager.Create(host, hostBmcAccountModel).ConfigureAwait(false);
                    }
                    else
                    {
                        throw new VallalinBadRequestException("Функция не доступна. Отсутствует соединение с портом управления устройства");
                    }
                }
                else
                {
                    throw new VallalinPermissionException("Permission denied on host");
                }
            }
            else
            {
                throw new VallalinNotFoundException($"Host with id={hostId} not found");
            }
        }

        /// <summary>
        /// A null or empty Password means the password is left unchanged, both here and in the
        /// manager.
        /// </summary>
        public async Task Update(int hostId, HostBmcAccountWriteModel hostBmcAccountModel, int? channel, UserModel user)
        {
            var host = await _hostService.GetHostById(hostId).ConfigureAwait(false);
            if (host != null)
            {
                if (await _obacConfiguration.HasPermissionOnHost(user.Id, host, _hostService, ObacPermissions.PermissionDeviceAdmin).ConfigureAwait(false))
                {
                    var status = await _hostService.GetCollectorStatus(host).ConfigureAwait(false);
                    var propertyValue = Enum.Parse<HostStatus>(status.Status, true);
                    if (propertyValue != HostStatus.Disabled
                        && propertyValue != HostStatus.SNMPError
                        && propertyValue != HostStatus.NotInitialized)
                    {
                        // GetAll repeats the host, permission and status checks; the admin right
                        // already confirmed satisfies its operator-or-admin check. The accounts
                        // are read from the same channel that will be written.
                        var prevModel = await GetAll(hostId, user, channel).ConfigureAwait(false);
                        var prevAccount = prevModel.Accounts.FirstOrDefault(x => x.Id == hostBmcAccountModel.Id);
                        if (prevAccount != null)
                        {
                            // Privilege changes are refused only on the Active account, the one
                            // whose login matches host.ManagementLogin. Login and password changes
                            // on it are allowed and handled below.
                            if (prevAccount.UserLevel != hostBmcAccountModel.UserLevel && prevAccount.Active)
                            {
                                throw new VallalinBadRequestException("Not possible to change privilege on active account");
                            }
                            // The device is changed before the host record, so if manager.Update
                            // throws, the host is neither saved nor notified.
                            var manager = await _hostBmcAccountManagerFactory.Create(host).ConfigureAwait(false);
                            await manager.Update(host, prevAccount, hostBmcAccountModel, channel).ConfigureAwait(false);
                            // Host credentials are refreshed only for the Active account, and only
                            // when its login changed or a new password was given. Renaming an
                            // inactive account, for example, touches the device alone.
                            if (prevAccount.Active && (prevAccount.Login != hostBmcAccountModel.Login || !string.IsNullOrEmpty(hostBmcAccountModel.Password)))
                            {
                                if (prevAccount.Login != hostBmcAccountModel.Login)
                                {
                                    host.ManagementLogin = hostBmcAccountModel.Login;
                                }
                                if (!string.IsNullOrEmpty(hostBmcAccountModel.Password))
                                {
                                    host.ManagementPassword = _encryptor.Encrypt(hostBmcAccountModel.Password);
                                } 
                                await _hostService.Save(host).ConfigureAwait(false);
                                // The invalidation and the forced-collect notification are sent
                                // only after Save has completed.
                                _cacheInvalidationInitiatorService.NotifyHostMaintenance();
                                _log.Info($"Force collect (with cancellation) for host id={host.Id}");
                                _hostRedisNotificationService.NotifyHostUpdatedForce(host.Id);
                            }
                        }
                        else
                        {
                            throw new VallalinNotFoundException($"Account with id={hostBmcAccountModel.Id} not found");
                        }
                    }
                    else
                    {
                        throw new VallalinBadRequestException("Функция не доступна. Отсутствует соединение с портом управления устройства");
                    }
                }
                else
                {
                    throw new VallalinPermissionException("Permission denied on host");
                }
            }
            else
            {
                throw new VallalinNotFoundException($"Host with id={hostId} not found");
            }
        }

        /// <summary>
        /// The account must exist on the given channel and must not be the Active one; both checks
        /// use a fresh GetAll. The channel serves only that lookup, because manager.Delete receives
        /// just the host and account id.
        /// </summary>
        public async Task Delete(int hostId, int accountId, int? channel, UserModel user)
        {
            var host = await _hostService.GetHostById(hostId).ConfigureAwait(false);
            if (host != null)
            {
                if (await _obacConfiguration.HasPermissionOnHost(user.Id, host, _hostService, ObacPermissions.PermissionDeviceAdmin).ConfigureAwait(false))
                {
                    var status = await _hostService.GetCollectorStatus(host).ConfigureAwait(false);
                    var propertyValue = Enum.Parse<HostStatus>(status.Status, true);
                    if (propertyValue != HostStatus.Disabled
                        && propertyValue != HostStatus.SNMPError
                        && propertyValue != HostStatus.NotInitialized)
                    {
                        var prevModel = await GetAll(hostId, user, channel).ConfigureAwait(false);
                        var prevAccount = prevModel.Accounts.FirstOrDefault(x => x.Id == accountId);
                        if (prevAccount != null)
                        {
                            if (prevAccount.Active)
                            {
                                throw new VallalinBadRequestException("Невозможно удалить учётную запись, которая используется для мониторинга устройства");
                            }
                            
                            var manager = await _hostBmcAccountManagerFactory.Create(host).ConfigureAwait(false);
                            await manager.Delete(host, accountId).ConfigureAwait(false);
                        }
                        else
                        {
                            throw new VallalinNotFoundException($"Учётная запись с ID={accountId} не найдена");
                        }
                    }
                    else
                    {
                        throw new VallalinBadRequestException("Функция не доступна. Отсутствует соединение с портом управления устройства");
                    }
                }
                else
                {
                    throw new VallalinPermissionException("Permission denied on host");
                }
            }
            else
            {
                throw new VallalinNotFoundException($"Host with id={hostId} not found");
            }
        }
    }
}
