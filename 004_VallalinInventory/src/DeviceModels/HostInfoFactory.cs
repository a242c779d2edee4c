/*
 * Builds the HostInfo that device collectors use from a stored host entity. It copies the
 * connection fields, merges the host's stored profile attributes with manually supplied ones, then
 * picks the address and credentials to connect with. Storage hosts choose between the SANtricity
 * address and the main address from the model's NetApp API and the host's NetApp option, and fall
 * back to configured default credentials. Other hosts always use the main address. For both kinds,
 * integration account credentials take precedence over the management login, and stored passwords
 * are decrypted through the injected encryptor.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Configuration;
using System.Dynamic;
using System.Linq;
using Vallalin.Common.Cryptography;
using Vallalin.Common.Enums;
using Vallalin.Common.Types;
using Vallalin.Dal.DB.Entities;
using Vallalin.Dal.Repositories.HostAttribute;

namespace Vallalin.Inventory.DeviceModels
{
    public class HostInfoFactory
    {
        /// <summary>
        /// Fallback credentials for storage hosts that have neither an integration account nor a
        /// stored management login or password. They are read from app settings once, when the
        /// class is first used, with a built-in default when the key is absent.
        /// </summary>
        public static readonly string NetappLogin = ConfigurationManager.AppSettings["NetappLogin"] ?? "rw";
        public static readonly string NetappPassword = ConfigurationManager.AppSettings["NetappPassword"] ?? "rw";

        private readonly IEncryptor _encryptor;
        private readonly IHostAttributeRepository _hostAttributeRepository;

        public HostInfoFactory(IEncryptor encryptor, IHostAttributeRepository hostAttributeRepository)
        {
            _encryptor = encryptor;
            _hostAttributeRepository = hostAttributeRepository;
        }

        /// <summary>
        /// hostEntity must have HostType and Model loaded, since both are dereferenced.
        /// ipmiToolPath is copied as is. The optional list carries attribute values typed in for a
        /// host being created or edited, and they are merged over the stored profile attributes.
        /// </summary>
        public HostInfo Create(HostEntity hostEntity, string ipmiToolPath,
            IEnumerable<AttributeInfo> attributesWithManualValuesForNewOrBeingUpdatedHost = null)
        {
            HostInfo hostInfo = new HostInfo();
            hostInfo.SnmpCommunity = hostEntity.SnmpCommunity;
            hostInfo.SnmpProtocolVersion = hostEntity.SnmpVersion;
            hostInfo.NetappSystemId = hostEntity.StorageSystemId;
            hostInfo.IpmiToolInterface = ipmiToolPath;
            hostInfo.Protocol = hostEntity.Protocol;
            hostInfo.ErrorCompensation = hostEntity.ErrorCompensation;
            hostInfo.TrayRef = hostEntity.TrayRef;
            hostInfo.HostType = hostEntity.HostType.Name;
            hostInfo.Model = hostEntity.Model.Name;
            hostInfo.IpAddress = hostEntity.IpAddress;
            hostInfo.DataSource = hostEntity.Model.GetDataSource();
            hostInfo.NetAppApi = hostEntity.Model.GetNetAppApi();
            hostInfo.ChassisType = hostEntity.Model.GetChassisType();
            hostInfo.HostId = hostEntity.Id;
            // An Id of 0 marks a host that is not yet saved, so there are no stored attributes to
            // load. The repository call is async and is blocked on synchronously here.
            if (hostEntity.Id != 0)
            {
                var profileAttributes = _hostAttributeRepository.GetProfileAttributeByHostId(hostEntity.Id).GetAwaiter()
                    .GetResult();
                hostInfo.Attributes.AddRange(profileAttributes.Select(x => new AttributeInfo(x.Name, x.Value)));
            }

            if (attributesWithManualValuesForNewOrBeingUpdatedHost != null)
            {
                // Names match ignoring case. A new name is appended even when its value is null.
                // An existing attribute is replaced only when the manual value is non-null and
                // differs ignoring case, so a null keeps the stored value and a change of case
                // alone is dropped. A replaced attribute moves to the end of the list.
                foreach (var attributeWithManualValueForNewOrBeingUpdatedHost in
                         attributesWithManualValuesForNewOrBeingUpdatedHost)
                {
                    var existingAttribute = hostInfo.Attributes.FirstOrDefault(x =>
                        string.Equals(x.Name, attributeWithManualValueForNewOrBeingUpdatedHost.Name,
                            StringComparison.InvariantCultureIgnoreCase));

                    if (existingAttribute == null)
                    {
                        hostInfo.Attributes.Add(new AttributeInfo(attributeWithManualValueForNewOrBeingUpdatedHost.Name,
                            attributeWithManualValueForNewOrBeingUpdatedHost.Value));
                    }
                    else if (attributeWithManualValueForNewOrBeingUpdatedHost.Value != null &&
                             !string.Equals(existingAttribute.Value, attributeWithManualValueForNewOrBeingUpdatedHost.Value,
                                 StringComparison.InvariantCultureIgnoreCase))
                    {
                        hostInfo.Attributes.Remove(existingAttribute);
                        hostInfo.Attributes.Add(new AttributeInfo(attributeWithManualValueForNewOrBeingUpdatedHost.Name,
                            attributeWithManualValueForNewOrBeingUpdatedHost.Value));
                    }
                }
            }

            // The comparison with "storage" is exact and case-sensitive; any other host type takes
            // the else branch.
            if (hostEntity.HostType.Name == "storage")
            {
                if (hostEntity.Model.GetNetAppApi() == NetAppApi.SANTRICITY_V1 ||
                    hostEntity.Model.GetNetAppApi() == NetAppApi.SANTRICITY_V2)
                {
                    hostInfo.Hostname = hostEntity.SantricityIp;
                }
                else if (hostEntity.Model.GetNetAppApi() == NetAppApi.ONTAP)
                {
                    if (hostEntity.GetNetAppOption() == NetAppApi.SANTRICITY_V1)
                    {
                        hostInfo.Hostname = hostEntity.SantricityIp;
                    }
                    else if (hostEntity.GetNetAppOption() == NetAppApi.ONTAP)
                    {
                        hostInfo.Hostname = hostEntity.IpAddress;
                    }
                }

                // Covers models with any other API and a null SantricityIp, so Hostname falls back
                // to the main address whenever no other address was chosen.
                hostInfo.Hostname = hostInfo.Hostname ?? hostEntity.IpAddress;
                hostInfo.Hostname2 = hostEntity.ControllerIp2;
                hostInfo.NetAppOption = hostEntity.GetNetAppOption();
                if (hostEntity.IntegrationAccount != null)
                {
                    hostInfo.Username = hostEntity.IntegrationAccount.Login;
                    hostInfo.Password = _encryptor.Decrypt(hostEntity.IntegrationAccount.Password);
                }
                else
                {
                    // Login and password fall back to the configured defaults independently, so a
                    // stored login can be paired with the default password.
                    hostInfo.Username = string.IsNullOrEmpty(hostEntity.ManagementLogin)
                        ? NetappLogin
                        : hostEntity.ManagementLogin;
                    hostInfo.Password = string.IsNullOrEmpty(hostEntity.ManagementPassword)
                        ? NetappPassword
                        : _encryptor.Decrypt(hostEntity.ManagementPassword);
                }
            }
            else
            {
                hostInfo.Hostname = hostEntity.IpAddress;
                if (hostEntity.IntegrationAccount != null)
                {
                    hostInfo.Username = hostEntity.IntegrationAccount.Login;
                    hostInfo.Password = _encryptor.Decrypt(hostEntity.IntegrationAccount.Password);
                }
                else
                {
                    // Unlike storage hosts, no default login is used here, and a missing password
                    // becomes an empty string rather than null.
                    hostInfo.Username = hostEntity.ManagementLogin;
                    hostInfo.Password = string.IsNullOrEmpty(hostEntity.ManagementPassword)
                        ? string.Empty
                        : _encryptor.Decrypt(hostEntity.ManagementPassword);
                }
            }

            return hostInfo;
        }
    }
}
