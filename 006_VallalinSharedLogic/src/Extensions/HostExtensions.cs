/*
 * Converts host entities into the GUI, JBOD, software and external device API models, and turns an
 * add/update request back into an entity. The GUI and external conversions check OBAC permissions
 * through HostService and then hide or drop data the user may not see. The JBOD, software and
 * device views read live status from HostService.GetCollectorStatus and parse it
 * case-insensitively into HostStatus. ToAddHostModel hands back the stored management password
 * unchanged, and ToEntity recognises that value on update, so an edit round trip does not encrypt
 * it twice.
 */
using Vallalin.Common.ApiModels;
using Vallalin.Common.ApiModels.Host;
using Vallalin.Common.ApiModels.User;
using Vallalin.Common.Enums;
using Vallalin.Common.Obac;
using Vallalin.Common.Snmp;
using Vallalin.Dal.DB.Entities;
using Vallalin.Dal.Extensions;
using Vallalin.Dal.Repositories.DeviceModel;
using Vallalin.Dal.Repositories.HostAttribute;
using Vallalin.Dal.Repositories.IntegrationAccount;
using Vallalin.Inventory.Extensions;
using Vallalin.SharedLogic.Permissions;
using Vallalin.SharedLogic.Services;
using Selrelio.OBAC.Core.Config;
using System;
using System.Linq;
using System.Threading.Tasks;

namespace Vallalin.SharedLogic.Extensions
{
    public static class HostExtensions
    {
        /// <summary>
        /// Builds the GUI model in two tiers: identity and rack placement are filled first, and
        /// every other field only when the resolved permission is not Nop. Attributes are loaded
        /// only when a repository is passed; otherwise Attributes is left unset.
        /// </summary>
        public static async Task<HostGuiModel> ToGuiModel(
            this HostEntity entity,
            HostService hostService,
            UserModel user,
            IObacConfiguration obacConfiguration,
            IHostAttributeRepository hostAttributeRepository = null,
            SupportLevel? supportLevel = null)
        {
            HostGuiModel model = new HostGuiModel();

            model.Id = entity.Id;
            model.Guid = entity.Guid;
            model.Name = entity.Name;
            model.HostType = entity.HostType.Name;
            model.ModelId = entity.Model.Id;
            model.RackId = entity.RackId;
            model.PositionInRack = entity.PositionInRack;

            // A null supportLevel takes the OBAC branch like any level other than Full, because
            // null never equals Full; Full grants Editor without a lookup.
            if (supportLevel == SupportLevel.Full)
            {
                model.Permission = Permission.Editor;
            }
            else
            {
                model.Permission = await obacConfiguration.GetEffectiveVallalinPermission(user.Id, entity, hostService);
            }

            // Nop users still see the host's name and rack slot but get no addresses, credentials
            // or configuration.
            if (model.Permission != Permission.Nop)
            {
                model.Description = entity.Description;

                model.Ip = entity.IpAddress;

                // With an integration account, only the account id and name are exposed and the
                // per-host login and password stay empty; otherwise the per-host credentials are
                // copied.
                if (entity.IntegrationAccount != null)
                {
                    model.IntegrationAccountId = entity.IntegrationAccount.Id;
                    model.IntegrationAccountName = entity.IntegrationAccount.Name;
                }
                else
                {
                    model.ManagementLogin = entity.ManagementLogin;
                    model.ManagementPassword = entity.ManagementPassword;
                }

                model.SnmpCommunity = entity.SnmpCommunity;
                model.SnmpVersion = SnmpConverter.ToGuiSnmpVersion(entity.SnmpVersion);

                model.PositionInUnit = entity.GetPositionInUnit();

                model.DeviceMode = entity.DeviceMode;
                model.ParentHostId = entity.ParentHostId;

                model.SantricityIp = entity.SantricityIp;
                model.ControllerIp2 = entity.ControllerIp2;
                // For storage hosts the SANtricity address is shown as cluster IP when the model
                // supports both APIs, and as web proxy IP when the model is SANtricity-only or is
                // ONTAP with the host option set to SANtricity. An ONTAP model with any other
                // option gets neither; the address is still sent as SantricityIp above.
                if (entity.HostType.Name == "storage")
                {
                    if (entity.Model.GetNetAppApi() == NetAppApi.Both)
                    {
                        model.ClusterIP = entity.SantricityIp;
                    }
                    else
                        if ((entity.Model.GetNetAppApi() == NetAppApi.ONTAP && entity.GetNetAppOption() == NetAppApi.SANtricity)
                        || entity.Model.GetNetAppApi() == NetAppApi.SANtricity)
                    {
                        model.WebProxyIP = entity.SantricityIp;
                    }
                }

                model.SystemId = entity.StorageSystemId;
                model.Wwn = entity.Wwn;
                model.TrayRef = entity.TrayRef;

                model.SerialNumber = entity.SerialNumber;
                model.ProfileId = entity.ProfileId;
                model.PartNumber = string.Empty;

                model.Slot = entity.Slot;

                // For blades the rack position belongs to the chassis, so it moves to
                // ChassisPositionInRack and PositionInRack is cleared. This happens only inside
                // the non-Nop block, so Nop users keep the raw PositionInRack set earlier.
                if (entity.Model.IsBlade)
                {
                    model.PositionInRack = null;
                    model.ChassisPositionInRack = entity.PositionInRack;
                }

                model.Protocol = entity.Protocol;
                model.CatalogId = entity.Catalog.Id;
                model.CatalogName = entity.Catalog.Name;
                model.ErrorCompensation = entity.ErrorCompensation;
                model.TrackReferenceConfiguration = entity.TrackReferenceConfig;

                model.NetAppOption = entity.GetNetAppOption();

                model.Mac = entity.Mac;
                model.Mac2 = entity.Mac2;

                if (hostAttributeRepository != null)
                {
                    var attributes = await hostAttributeRepository.GetProfileAttributeByHostId(entity.Id);
                    model.Attributes = attributes.Select(x => x.ToModel()).ToList();
                }
            }

            return model;
        }

        /// <summary>
        /// Fetches the collector status first. It then resolves the profile name and, only when
        /// RackId is set, the rack group name, leaving Rack null otherwise. Enum.Parse with
        /// ignoreCase accepts a member name in any casing but throws ArgumentException for a string
        /// that names no HostStatus member, which fails the whole conversion.
        /// </summary>
        public static async Task<JbodModel> ToJbodModel(
            this HostEntity host,
            GroupService groupService,
            Dal.Repositories.DeviceProfile.IDeviceProfileRepository deviceProfileRepository,
            HostService hostService)
        {
            var hostStatusData = await hostService.GetCollectorStatus(host);

            return new JbodModel()
            {
                Id = host.Id,
                Name = host.Name,
                Model = host.Model.Name,
                Profile = (await deviceProfileRepository.FindOne(host.ProfileId).ConfigureAwait(false)).Name,
                Rack = host.RackId is null ? null : (await groupService.GetGroup((int)host.RackId!)).Name,
                SerialNumber = host.SerialNumber,
                TrayRef = host.TrayRef,
                PositionInRack = host.PositionInRack,
                Description = host.Description,
                Status = Enum.Parse<HostStatus>(hostStatusData.Status, true),
            };
        }

        /// <summary>
        /// Name carries the model name and Version the device profile name. Title is the model name
        /// alone when the host name is null or empty, or "" if the model name is null too.
        /// Otherwise it joins host and model names with " - ", so host "db01" with model "M" gives
        /// "db01 - M". Status is parsed case-insensitively as in ToJbodModel.
        /// </summary>
        public static async Task<SoftwareModel> ToSoftwareModel(
            this HostEntity host,
            Dal.Repositories.DeviceProfile.IDeviceProfileRepository deviceProfileRepository,
            HostService hostService)
        {
            var hostStatusData = await hostService.GetCollectorStatus(host);
            return new SoftwareModel()
            {
                Id = host.Id,
                Ip = host.IpAddress,
                Name = host.Model.Name,
                Version = (await deviceProfileRepository.FindOne(host.ProfileId).ConfigureAwait(false)).Name,
                Status = Enum.Parse<HostStatus>(hostStatusData.Status, true),
                Title = string.IsNullOrEmpty(host.Name)
                    ? host.Model.Name ?? ""
                    : host.Name + " - " + host.Model.Name,
            };
        }

        /// <summary>
        /// Returns null instead of throwing when no profile matches the host's model and profile
        /// ids, or when the user has neither device-operator nor device-admin permission, so a null
        /// result means the host is not reported.
        /// </summary>
        public static async Task<Common.ApiModels.External.DeviceModel> ToDeviceModel(
            this HostEntity host,
            ProfileJsonDatabaseService profileService,
            GroupService groupService,
            HostService hostService,
            IObacConfiguration obacConfiguration,
            int userId)
        {
            var profile = await profileService.TryFindProfile(
                    modelId: host.Model.Id,
                    profileId: host.ProfileId
                ).ConfigureAwait(false);

            if (profile is null)
            {
                return null;
            }

            // Operator permission is checked first, and the admin check runs only when that fails,
            // so either permission is enough.
            bool hasPermissionOnHost = await obacConfiguration
                .HasPermissionOnHost(userId, host, hostService, ObacPermissions.PermissionDeviceOperator);

            if (!hasPermissionOnHost)
                hasPermissionOnHost = await obacConfiguration
                    .HasPermissionOnHost(userId, host, hostService, ObacPermissions.PermissionDeviceAdmin);

            if (!hasPermissionOnHost)
            {
                return null;
            }

            // The rack and, below, the parent host are fetched only when their ids are set,
            // leaving RackName and ParentGuid null otherwise.
            GroupEntity rack = null;
            if (host.RackId != null)
            {
                rack = await groupService.GetGroup((int)host.RackId).ConfigureAwait(false);
            }

            // Uses the overload taking id and device mode; its status string is parsed
            // case-insensitively and its UpdateDate becomes LastStateUpdate.
            var collectorStatus = await hostService
                .GetCollectorStatus(host.Id, host.DeviceMode)
                .ConfigureAwait(false);

            HostEntity parentHost = null;
            if (host.ParentHostId != null)
            {
                parentHost = await hostService.GetHostById((int)host.ParentHostId).ConfigureAwait(false);
            }

            string clusterIp = null;
            string webProxyIp = null;
            // Here the SANtricity address becomes the cluster IP for SANtricity-only and dual-API
            // models, and the web proxy IP only for an ONTAP model whose host option is
            // SANtricity. ToGuiModel maps a SANtricity-only model to web proxy IP instead.
            if (host.HostType.Name == "storage")
            {
                if (host.Model.GetNetAppApi() == NetAppApi.SANtricity || host.Model.GetNetAppApi() == NetAppApi.Both)
                {
                    clusterIp = host.SantricityIp;
                }
                else
                {
                    if (host.Model.GetNetAppApi() == NetAppApi.ONTAP && host.GetNetAppOption() == NetAppApi.SANtricity)
                    {
                        webProxyIp = host.SantricityIp;
                    }
                }
            }

            return new Common.ApiModels.External.DeviceModel()
            {
                Guid = host.Guid,
                ParentGuid = parentHost?.Guid,
                HostType = host.HostType.Name,
                ModelName = host.Model.Name,
                Name = host.Name,
                ProfileName = profile.Name,
                Ip = host.IpAddress,
                Ip2 = host.ControllerIp2,
                ClusterIp = clusterIp,
                WebProxyIp = webProxyIp,
                RackId = host.RackId,
                RackName = rack?.Name,
                PositionInRack = host.PositionInRack,
                Slot = host.Slot,
                FormFactor = profile.Model.FormFactor,
                CatalogName = host.Catalog.Name,
                SerialNumber = host.SerialNumber,
                Mac = host.Mac,
                Status = Enum.Parse<HostStatus>(collectorStatus.Status, true),
                LastStateUpdate = collectorStatus.UpdateDate
            };
        }

        /// <summary>
        /// Builds a host entity from the add/update request; throws VallalinNotFoundException when the
        /// device model or a given integration account does not exist.
        /// </summary>
        public static async Task<HostEntity> ToEntity(this AddHostModel model,
                HostService hostService,
                HostCreateOrUpdate createOrUpdate,
                IDeviceModelRepository deviceModelRepository,
                IntegrationAccountRepository integrationAccountRepository,
                Common.Cryptography.IEncryptor encryptor,
                int? hostId = null)
        {
            // The device model is required because it supplies both Model and HostType of the
            // built entity.
            var model1 = await deviceModelRepository.FindOne(model.ModelId);
            if (model1 == null)
            {
                throw new Common.Exceptions.VallalinNotFoundException($"Model with id={model.ModelId} not found");
            }

            // The account is looked up only when an id is given; a given id that finds nothing is
            // rejected below instead of silently clearing the account.
            var account = model.IntegrationAccountId is null
                          ? null
                          : await integrationAccountRepository.Get((int)model.IntegrationAccountId);

            if (model.IntegrationAccountId is not null && account == null)
            {
                throw new Common.Exceptions.VallalinNotFoundException($"Account with id={model.IntegrationAccountId.Value} not found");
            }

            // The previous host is loaded only so that an unchanged stored password can be
            // recognised on update.
            HostEntity prev = hostId == null
                ? null
                : await hostService.GetHostById((int)hostId).ConfigureAwait(false);

            string password;
            // A non-empty password is encrypted unless this is an update and it equals the stored
            // value, which is kept as is. With a stored value "X", a request sending "X" keeps
            // "X", while "new" becomes Encrypt("new"). Update without a hostId leaves prev null,
            // so the password is encrypted. Null or empty passwords are stored unchanged.
            if (!string.IsNullOrEmpty(model.ManagementPassword))
            {
                bool passwordIsEncrypted = createOrUpdate == HostCreateOrUpdate.Update && prev?.ManagementPassword == model.ManagementPassword;
                password = passwordIsEncrypted ? model.ManagementPassword : encryptor.Encrypt(model.ManagementPassword);
            }
            else
            {
                password = model.ManagementPassword;
            }

            // Id 0 marks a new entity when no hostId is passed. PositionInUnit and NetAppOption
            // are stored as enum member names through the "G" format, and a null ErrorCompensation
            // becomes its type's default.
            var entity = new HostEntity()
            {
                Id = hostId ?? 0,
                IpAddress = model.Ip,
                Name = model.Name,
                Description = model.Description,
                Model = model1,
                HostType = model1.HostType,
                IntegrationAccount = account,
                ManagementLogin = model.ManagementLogin,
                ManagementPassword = password,
                SnmpCommunity = model.SnmpCommunity,
                SnmpVersion = model.SnmpVersion,
                SerialNumber = model.SerialNumber,
                SantricityIp = model.SantricityIp,
                StorageSystemId = model.SystemId,
                RackId = model.RackId,
                PositionInRack = model.PositionInRack,
                PositionInUnit = model.PositionInUnit?.ToString("G"),
                ParentHostId = model.ParentHostId,
                ControllerIp2 = model.ControllerIp2,
                Wwn = model.Wwn,
                TrayRef = model.TrayRef,
                Slot = model.Slot,
                Protocol = model.Protocol,
                ErrorCompensation = model.ErrorCompensation ?? default,
                NetAppOption = model.NetAppOption?.ToString("G"),
                Mac = model.Mac,
                Mac2 = model.Mac2,
                ProfileId = model.ProfileId,
            };

            return entity;
        }

        /// <summary>
        /// Produces an edit request from a stored host. ManagementPassword is the stored value,
        /// which ToEntity matches on update and keeps instead of encrypting again.
        /// ProfileAutoDetection is always true, and PositionInUnit and NetAppOption are read back
        /// through the entity's getter methods.
        /// </summary>
        public static AddHostModel ToAddHostModel(this HostEntity host)
        {
            return new AddHostModel()
            {
                RackId = host.RackId,
                PositionInRack = host.PositionInRack,
                ModelId = host.Model.Id,
                Name = host.Name,
                Guid = host.Guid,
                PositionInUnit = host.GetPositionInUnit(),
                Slot = host.Slot,
                FullPath = host.GetFullPath(),
                Ip = host.IpAddress,
                Mac = host.Mac,
                ControllerIp2 = host.ControllerIp2,
                Mac2 = host.Mac2,
                SerialNumber = host.SerialNumber,
                Protocol = host.Protocol,
                IntegrationAccountId = host.IntegrationAccount?.Id,
                ManagementLogin = host.ManagementLogin,
                ManagementPassword = host.ManagementPassword,
                SnmpCommunity = host.SnmpCommunity,
                SnmpVersion = host.SnmpVersion,
                SantricityIp = host.SantricityIp,
                SystemId = host.StorageSystemId,
                Wwn = host.Wwn,
                TrayRef = host.TrayRef,
                NetAppOption = host.GetNetAppOption(),
                ErrorCompensation = host.ErrorCompensation,
                TrackReferenceConfig = host.TrackReferenceConfig,
                OwnerId = host.OwnerId,
                ProfileAutoDetection = true
            };
        }

    }
}
