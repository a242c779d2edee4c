/*
 * Manages BMC user accounts over Redfish by encoding each request as a "redfish:..." variable path
 * and sending it through the value collector. GetAll reads the account collection, fetches and
 * parses each member link, and marks the account whose login matches the host's management login
 * as active. Create posts a new enabled account, Update reads the account's ETag and patches only
 * changed fields, and Delete issues a delete. Every request goes through CollectValueSafe, which
 * turns collector exceptions into null, so failure shows as null or an "error" JSON object and is
 * raised as a bad-request exception.
 */
using Vallalin.Common.Profile;
using Vallalin.Common.Types;
using Vallalin.Dal.DB.Entities;
using Vallalin.Inventory.DeviceModels;
using Vallalin.SharedLogic.Services;
using log4net;
using System.ComponentModel;
using System.Reflection;
using Vallalin.Common.ApiModels.Host;
using Vallalin.Inventory.Extensions;
using Vallalin.Common.Exceptions;
using Vallalin.Common.Services.Config;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using Vallalin.Common.Redfish;

namespace Vallalin.SharedLogic.HostBmcAccount;



internal class HostBmcRedfishAccountManager : HostBmcAccountManagerBase , IHostBmcAccountManager
{
    private readonly ILog _log = LogManager.GetLogger(typeof(HostBmcRedfishAccountManager));
    private readonly HostInfoFactory _hostInfoFactory;
    private readonly IValueCollector _valueCollector;
    private readonly ConfigService _configService;

    /// <summary>
    /// Redfish property names used in the JSON bodies for create and update.
    /// </summary>
    private const string PARAMETER_USERNAME = "UserName";
    private const string PARAMETER_PASSWORD = "Password";
    private const string PARAMETER_ROLE_ID = "RoleId";
    

    public HostBmcRedfishAccountManager(HostInfoFactory hostInfoFactory, IValueCollector valueCollector, ConfigService configService)
    {
        _hostInfoFactory = hostInfoFactory;
        _valueCollector = valueCollector;
        _configService = configService;
    }

    public override async Task<HostBmcAccountsModel> GetAll(HostEntity host, int? channel)
    {
        // Host info is built from the host entity and the configured ipmitool path; every request
        // in this class passes ignoreCache true to the collector.
        var hostInfo = _hostInfoFactory.Create(host, _configService.IpmiToolPath);
        var variable = CreateVariable("redfish:AccountService/Accounts:Members");

        try
        {
            var accountsLinksResponse = await CollectValueSafe(variable, hostInfo, true)
                .ConfigureAwait(false);
            
            // A null or non-array response yields no links, so the result is an empty account list
            // rather than an error.
            var accountLinks = ExtractAccountLinks(accountsLinksResponse);
            var accounts = new List<HostBmcAccountReadModel>();
            foreach (string accountLink in accountLinks)
            {
                variable = CreateVariable("redfish:" + accountLink + ":$");
            
                var accountResponse = await CollectValueSafe(variable, hostInfo, true)
                    .ConfigureAwait(false);
                // Any exception in this loop, such as a response that cannot be cast to JObject,
                // reaches the catch below and is reported as the device not supporting account
                // management.
                var account = AccountParser.Parse((JObject)accountResponse);
                accounts.Add(account);
            }

            // Only the first account with a matching login is marked active.
            var activeModel = accounts.FirstOrDefault(x => x.Login == host.ManagementLogin);
            if (activeModel != null)
            {
                activeModel.Active = true;
            }
            
            return new HostBmcAccountsModel()
            {
                Accounts = accounts
            };
        }
        catch (Exception e)
        {
            _log.Error($"Error on parsing user list response (device does not support it) {Environment.NewLine}{e}");
            throw new VallalinBadRequestException("Данное устройство не поддерживает управление учетными записями BMC");
        }
    }

    public override async Task Create(HostEntity host, HostBmcAccountWriteModel hostBmcAccountModel)
    {
        // RoleId comes from the Description attribute of the user level, and the account is always
        // created enabled.
        var bodyParams = new JObject
        {
            { PARAMETER_USERNAME, hostBmcAccountModel.Login },
            { PARAMETER_PASSWORD, hostBmcAccountModel.Password},
            { PARAMETER_ROLE_ID, GetRoleIdFromUserLevel(hostBmcAccountModel.UserLevel)},
            { "Enabled", true }
        };
        
        var hostInfo = _hostInfoFactory.Create(host, _configService.IpmiToolPath);
        var variable =
            CreateVariable("redfish:post:AccountService/Accounts:" + EncodeBody(bodyParams));
            
        
        var createAccountResponse = await CollectValueSafe(variable, hostInfo, true)
            .ConfigureAwait(false);
            
        // A null response (a collector exception) or a JSON object with an "error" key counts as
        // failure; any other response is accepted.
        if (createAccountResponse == null || (createAccountResponse is JObject createAccountResponseJson && createAccountResponseJson.ContainsKey("error")))
        {
            throw new VallalinBadRequestException("Невозможно создать учетную запись");
        }
    }

    public override async Task Update(HostEntity host, HostBmcAccountReadModel prevModel, HostBmcAccountWriteModel newModel, int? channel = null)
    {
        // Nothing is sent when login and level are unchanged and no password is given; an empty
        // password always means keep the current one.
        if (newModel.Login == prevModel.Login &&
            string.IsNullOrEmpty(newModel.Password) && 
            newModel.UserLevel == prevModel.UserLevel)
        {
            return;
        }

        var hostInfo = _hostInfoFactory.Create(host, _configService.IpmiToolPath);
        var variable = CreateVariable($"redfish:AccountService/Accounts/{newModel.Id}:$");
        
        var accountResponse = await CollectValueSafe(variable, hostInfo, true)
            .ConfigureAwait(false);
        
        try
        {
            // ExtractEtag throws when the response is null or has no @odata.etag, and the catch
            // below turns that into the same bad-request error; the "W/" prefix marks the tag as
            // weak.
            var etag = ExtractEtag(accountResponse);
            etag = "W/" + etag;
            var bodyParams = new JObject();
            if (newModel.Login != prevModel.Login)
            {
                bodyParams.Add(PARAMETER_USERNAME, newModel.Login);
            }

            if (!string.IsNullOrEmpty(newModel.Password))
            {
                bodyParams.Add(PARAMETER_PASSWORD, newModel.Password);
            }

            if (newModel.UserLevel != prevModel.UserLevel)
            {
                bodyParams.Add(PARAMETER_ROLE_ID, GetRoleIdFromUserLevel(newModel.UserLevel));
            }
            
            variable = 
                CreateVariable($"redfish:patchWithEtag:AccountService/Accounts/{newModel.Id}:{etag}:" 
                               + EncodeBody(bodyParams));
            
            var updateAccountResponse = await CollectValueSafe(variable, hostInfo, true)
                .ConfigureAwait(false);
            if (updateAccountResponse == null || (updateAccountResponse is JObject updateAccountResponseJson && updateAccountResponseJson.ContainsKey("error")))
            {
                throw new VallalinBadRequestException("Невозможно обновить учетную запись");
            }
        }
        catch (Exception e) when (e is not VallalinBadRequestException)
        {
            _log.Error(e);
            throw new VallalinBadRequestException("Невозможно обновить учетную запись");
        }
    }

    private static string EncodeBody(JObject body)
    {
        var parts = body.Properties().Select(p => JsonConvert.ToString(p.Name) + ":" +
            p.Value.ToString(Formatting.None)
                .Replace("{", "\\u007b").Replace("}", "\\u007d")
                .Replace("[", "\\u005b").Replace("]", "\\u005d"));
        return "[" + string.Join(",", parts) + "]";
    }

    private string ExtractEtag(object accountResponse)
    {
        var responseJson = (JObject)accountResponse;
        var etag = responseJson["@odata.etag"].Value<string>();
        return etag;
    }
    
    public override async Task Delete(HostEntity host, int accountId)
    {
        var hostInfo = _hostInfoFactory.Create(host, _configService.IpmiToolPath);
        var variable = CreateVariable($"redfish:delete:AccountService/Accounts/{accountId}");
        
        var deleteAccountResponse = await CollectValueSafe(variable, hostInfo, true)
            .ConfigureAwait(false);

        if (deleteAccountResponse == null || (deleteAccountResponse is JObject deleteAccountResponseJson && deleteAccountResponseJson.ContainsKey("error")))
        {
            throw new VallalinBadRequestException("Невозможно удалить учетную запись");
        }
    }

    private List<string> ExtractAccountLinks(object accountsLinksResponse)
    {
        List<string> accountLinks = new List<string>();
        if (accountsLinksResponse is JArray accounts)
        {
            foreach (var account in accounts)
            {
                var accountLink = account["@odata.id"];
                if (accountLink != null)
                {
                    accountLinks.Add(accountLink.ToString());    
                }
            }
        }
        return accountLinks;
    }

    /// <summary>
    /// Uses the enum member's Description attribute with the first letter upper-cased and the rest
    /// lower-cased, so "ADMINISTRATOR" becomes "Administrator"; without the attribute the member
    /// name is returned unchanged.
    /// </summary>
    private static string GetRoleIdFromUserLevel(Enum value)
    {
        var fi = value.GetType().GetField(value.ToString());
        var attributes = (DescriptionAttribute[])fi.GetCustomAttributes(
            typeof(DescriptionAttribute), false);

        if (attributes != null && attributes.Length > 0)
        {
            var val = attributes.First().Description;
            return char.ToUpper(val[0]) + val.Substring(1).ToLower();
        }
        
        return value.ToString();
    }
    
    /// <summary>
    /// Swallows every collector exception and returns null, so callers must treat null as failure.
    /// </summary>
    protected async Task<object> CollectValueSafe(VariableInfo variable, HostInfo hostInfo, bool ignoreCache = false)
    {
        try
        {
            var value = await _valueCollector.CollectOriginValue(variable, hostInfo, ignoreCache)
                .ConfigureAwait(false);

            return value;
        }
        catch (Exception)
        {
            return null;
        }
    }
}
