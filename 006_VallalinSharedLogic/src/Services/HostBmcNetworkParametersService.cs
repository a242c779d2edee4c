/*
 * Reads and changes a host's BMC LAN settings (IP address source, IP address, default gateway and
 * subnet mask) through ipmitool. GetAll and Update both look up the host, check OBAC permissions
 * on it and refuse hosts whose collector status shows no usable management connection. GetAll then
 * reads each setting through the value collector as an "ipmi:lan print" variable. Update reuses
 * GetAll as its baseline and writes only the values that differ, each as a "command:" variable
 * holding an ipmitool command line with the host's address and credentials filled in. After any
 * successful change the host is saved and cache-invalidation and force-collect notifications are
 * sent.
 */
using System.Text.RegularExpressions;
using Vallalin.Common.ApiModels.Host;
using Vallalin.Common.ApiModels.User;
using Vallalin.Common.Enums;
using Vallalin.Common.Exceptions;
using Vallalin.Common.Obac;
using Vallalin.Common.Profile;
using Vallalin.Common.Services.Config;
using Vallalin.Common.Types;
using Vallalin.Dal.DB.Entities;
using Vallalin.Dal.Extensions;
using Vallalin.Inventory.DeviceModels;
using Vallalin.SharedLogic.Permissions;
using Vallalin.SharedLogic.Services.HostNotification;
using log4net;
using Selrelio.OBAC.Core.Config;

namespace Vallalin.SharedLogic.Services;

public class HostBmcNetworkParametersService
{
    private readonly ILog _log = LogManager.GetLogger(typeof(HostBmcNetworkParametersService));

    /// <summary>
    /// These names serve both as the suffix of the read source built in CreateVariableToRead and as
    /// the Name values in the models exchanged with callers; STATIC_ADDRESS is the source value
    /// that enables the IP address read and selects "static" when writing ipsrc.
    /// </summary>
    private const string IP_ADDRESS_SOURCE = "IP Address Source";
    private const string IP_ADDRESS = "IP Address";
    private const string DEFAULT_GATEWAY_IP = "Default Gateway IP";
    private const string SUBNET_MASK = "Subnet Mask";
    private const string STATIC_ADDRESS = "Static Address";

    private readonly IValueCollector _valueCollector;
    private readonly HostInfoFactory _hostInfoFactory;
    private readonly HostService _hostService;
    private readonly ConfigService _configService;
    private readonly CacheInvalidationInitiatorService _cacheInvalidationInitiatorService;
    private readonly HostRedisNotificationService _hostRedisNotificationService;
    private readonly IObacConfiguration _obacConfiguration;

    public HostBmcNetworkParametersService(
        IValueCollector  valueCollector,
        HostInfoFactory hostInfoFactory,
        HostService hostService, 
        ConfigService configService,
        CacheInvalidationInitiatorService cacheInvalidationInitiatorService,
        HostRedisNotificationService hostRedisNotificationService,
        IObacConfiguration obacConfiguration)
    {
        _valueCollector = valueCollector;
        _hostInfoFactory = hostInfoFactory;
        _hostService = hostService;
        _configService = configService;
        _cacheInvalidationInitiatorService = cacheInvalidationInitiatorService;
        _hostRedisNotificationService = hostRedisNotificationService;
        _obacConfiguration = obacConfiguration;
    }

    /// <summary>
    /// Returns a list of exactly four entries in fixed order or throws; either operator or admin
    /// permission on the host is enough to read.
    /// </summary>
    public async Task<IReadOnlyList<HostBmcNetworkParameterModel>> GetAll(int hostId, UserModel user)
    {
        HostEntity? host = await _hostService.GetHostById(hostId).ConfigureAwait(false);
        if (host != null)
        {
            if (await _obacConfiguration.HasPermissionOnHost(user.Id, host, _hostService, ObacPermissions.PermissionDeviceOperator).ConfigureAwait(false) || 
                await _obacConfiguration.HasPermissionOnHost(user.Id, host, _hostService, ObacPermissions.PermissionDeviceAdmin).ConfigureAwait(false))
            {
                // Enum.Parse ignores case here and throws if the collector status string is not a
                // HostStatus name.
                HostStatus hostStatus = Enum.Parse<HostStatus>((await _hostService.GetCollectorStatus(host).ConfigureAwait(false)).Status, true);
                // Any of these three statuses refuses the call with a bad-request exception before
                // the BMC is contacted.
                if (hostStatus != HostStatus.NoDataCollected && hostStatus != HostStatus.NotAvailable &&
                    hostStatus != HostStatus.Unknown)
                {
                    HostInfo hostInfo = _hostInfoFactory.Create(host, _configService.IpmiToolPath);
                    VariableInfo variable = CreateVariableToRead(IP_ADDRESS_SOURCE);
                    // The source read bypasses the cache, and a null result, including any
                    // exception swallowed by CollectValueSafe, is taken to mean the device does
                    // not support this feature; the later reads may be served from the cache.
                    object? ipAddressSource = await CollectValueSafe(variable, hostInfo, true).ConfigureAwait(false);
                    if (ipAddressSource != null)
                    {
                        List<HostBmcNetworkParameterModel> result = new();
                        result.Add(new HostBmcNetworkParameterModel() { Name = IP_ADDRESS_SOURCE, Value = ipAddressSource.ToString() });
                        string? ipAddress = null;
                        // The IP address is read only for a static source; for any other source
                        // the entry is still added with a null Value, so the list shape does not
                        // change.
                        if (ipAddressSource.ToString() == STATIC_ADDRESS)
                        { 
                            variable = CreateVariableToRead(IP_ADDRESS);
                            ipAddress = (await CollectValueSafe(variable, hostInfo).ConfigureAwait(false))?.ToString(); 
                        }
                        
                        result.Add(new HostBmcNetworkParameterModel() { Name = IP_ADDRESS, Value = ipAddress });

                        variable = CreateVariableToRead(DEFAULT_GATEWAY_IP);
                        // A failed gateway or mask read yields a null Value rather than an error.
                        string? defaultGatewayIp = (await CollectValueSafe(variable, hostInfo).ConfigureAwait(false))?.ToString();
                        result.Add(new HostBmcNetworkParameterModel() { Name = DEFAULT_GATEWAY_IP, Value = defaultGatewayIp });

                        variable = CreateVariableToRead(SUBNET_MASK);
                        string? subnetMask = (await CollectValueSafe(variable, hostInfo).ConfigureAwait(false))?.ToString();
                        result.Add(new HostBmcNetworkParameterModel() { Name = SUBNET_MASK, Value = subnetMask });

                        return result;
                    }
                    
                    _log.Info($"Not possible to read BMC network parameters from host with ID={hostId}");
                    throw new VallalinBadRequestException("Данное устройство не поддерживает управление сетевыми параметрами BMC");
                }
                    
                throw new VallalinBadRequestException("Функция не доступна. Отсутствует соединение с портом управления устройства");
            }

            throw new VallalinPermissionException("Permission denied on host");
        }

        throw new VallalinNotFoundException($"Host with id={hostId} not found");
    }

    /// <summary>
    /// Only parameters whose Name appears in the current read and whose Value differs are written,
    /// in the caller's order except that the IP address is written last. The first failed write throws, so earlier writes stay applied on the
    /// BMC and the host is not saved.
    /// </summary>
    public async Task Update(int hostId, IReadOnlyList<HostBmcNetworkParameterModel> hostBmcNetworkParameters, UserModel user)
    {
        HostEntity? host = await _hostService.GetHostById(hostId).ConfigureAwait(false);
        if (host != null)
        {
            if (await _obacConfiguration.HasPermissionOnHost(user.Id, host, _hostService, ObacPermissions.PermissionDeviceAdmin).ConfigureAwait(false))
            {
                HostStatus hostStatus = Enum.Parse<HostStatus>((await _hostService.GetCollectorStatus(host).ConfigureAwait(false)).Status, true);
                if (hostStatus != HostStatus.NoDataCollected && hostStatus != HostStatus.NotAvailable &&
                    hostStatus != HostStatus.Unknown)
                {
                    HostInfo hostInfo = _hostInfoFactory.Create(host, _configService.IpmiToolPath);
                    // GetAll re-checks permission and status and throws if the source is
                    // unreadable; its values are the baseline, and caller entries whose Name is
                    // not among its four are skipped.
                    IReadOnlyList<HostBmcNetworkParameterModel> prevParameters = await GetAll(hostId, user).ConfigureAwait(false);
                    // staticIp comes from the caller's list, not the BMC; if the caller omits IP
                    // Address Source it is false, and host.IpAddress is not updated even when the
                    // IP address is written.
                    bool staticIp = hostBmcNetworkParameters.FirstOrDefault(x => x.Name == IP_ADDRESS_SOURCE)?.Value == STATIC_ADDRESS;
                    bool anyParameterIsChanged = false;
                    // OrderBy on a bool puts false before true and is stable, so [IP Address,
                    // Subnet Mask, Default Gateway IP] runs as Subnet Mask, Default Gateway IP, IP
                    // Address.
                    foreach (var parameter in hostBmcNetworkParameters.OrderBy(x => x.Name == IP_ADDRESS))
                    {
                        HostBmcNetworkParameterModel? prevParameter = prevParameters.FirstOrDefault(x => x.Name == parameter.Name);
                        // A null baseline, such as IP Address under a non-static source, differs
                        // from any non-null new value, so that value is written.
                        if (prevParameter != null && prevParameter.Value != parameter.Value)
                        {
                            VariableInfo variable = CreateVariableToWrite(parameter.Name, parameter.Value, hostInfo);
                            // Writes skip the cache and take the raw origin output; a collector
                            // exception becomes null and fails both checks below.
                            var output = await CollectValueSafe(variable, hostInfo, true, originValue: true).ConfigureAwait(false);
                            if (parameter.Name == IP_ADDRESS_SOURCE)
                            {
                                // For the source change, success means the output exists and is
                                // empty.
                                if (output != null && string.IsNullOrEmpty(output.ToString()))
                                {
                                    _log.Info($"Successfully update BMC parameter '{parameter.Name}' with value '{parameter.Value}'");
                                }
                                else
                                {
                                    _log.Error($"Error during update BMC parameter '{parameter.Name}' with value '{parameter.Value}'. {Environment.NewLine}{output}");
                                    throw new VallalinBadRequestException(GerErrorDescriptionByParamterName(parameter.Name));
                                }
                            }
                            else
                            {
                                string? outputStr = output?.ToString();
                                // Every other parameter succeeds only when the output contains
                                // "Setting"; null or empty output counts as failure.
                                if (!string.IsNullOrEmpty(outputStr) && outputStr.Contains("Setting"))
                                {
                                    _log.Info($"Successfully update BMC parameter '{parameter.Name}' with value '{parameter.Value}'");
                                }
                                else
                                {
                                    _log.Error($"Error during update BMC parameter '{parameter.Name}' with value '{parameter.Value}'. {Environment.NewLine}{output}");
                                    throw new VallalinBadRequestException(GerErrorDescriptionByParamterName(parameter.Name));
                                }
                            }

                            // The stored host address follows the new BMC IP only when the caller
                            // also requested a static source.
                            if (parameter.Name == IP_ADDRESS && staticIp)
                            {
                                host.IpAddress = parameter.Value;
                            }

                            anyParameterIsChanged = true;
                        }
                    }

                    if (anyParameterIsChanged)
                    {
                        // Persistence and notifications run only when at least one write
                        // succeeded, and the save comes first, so if it throws neither
                        // notification is sent.
                        await host.TryUpdateDoNotMonitor(1).ConfigureAwait(false);
                        await _hostService.Save(host).ConfigureAwait(false);

                        _cacheInvalidationInitiatorService.NotifyHostMaintenance();
                        
                        _log.Info($"Force collect (with cancellation) for host id={host.Id}");
                        _hostRedisNotificationService.NotifyHostUpdatedForce(host.Id);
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
    /// Builds a read source of "ipmi:lan print:" plus the name, e.g. "ipmi:lan print:Subnet Mask",
    /// uses the same string as StubSource, applies no transformers and types the result as STRING.
    /// </summary>
    private static VariableInfo CreateVariableToRead(string parameterName)
    {
        VariableInfo variable = new VariableInfo();

        VariableSource source = new VariableSource();
        string sourceStr = "ipmi:lan print:" + parameterName;
        source.Source = sourceStr;
        source.StubSource = sourceStr;
        source.SourceTransformers = Array.Empty<ISourceTransform>();
        source.StatusTransformers = Array.Empty<ISourceTransform>();
        variable.Source = source;
        variable.Type = "STRING";

        return variable;
    }

    private VariableInfo CreateVariableToWrite(string parameterName, string parameterValue, HostInfo hostInfo)
    {
        VariableInfo variable = new VariableInfo();

        VariableSource source = new VariableSource();
        string sourceStr = ParameterNameToSource(parameterName, parameterValue);
        // StubSource keeps the {IP}, {LOGIN} and {PASS} placeholders, while Source gets the host
        // name, user name and password substituted.
        source.StubSource = sourceStr;
        
        sourceStr = sourceStr.Replace("{IP}", hostInfo.Hostname).Replace("{LOGIN}", hostInfo.Username).Replace("{PASS}", hostInfo.Password);
        source.Source = sourceStr;
        source.SourceTransformers = Array.Empty<ISourceTransform>();
        source.StatusTransformers = Array.Empty<ISourceTransform>();
        variable.Source = source;
        variable.Type = "STRING";

        return variable;
    }

    /// <summary>
    /// Builds the failure message from a shared prefix plus per-parameter text; a name outside the
    /// four throws ArgumentException.
    /// </summary>
    private string GerErrorDescriptionByParamterName(string parameterName)
    {
        string result = "Не удалось выполнить команду изменения ";
        switch (parameterName)
        {
            case IP_ADDRESS_SOURCE:
                result += "источника IP адреса";
                break;
            case IP_ADDRESS:
                result += "IP адреса";
                break;
            case DEFAULT_GATEWAY_IP:
                result += "шлюза по умолчанию";
                break;
            case SUBNET_MASK:
                result += "маски подсети";
                break;
            default:
                throw new ArgumentException();
        }

        return result;
    }

    private string ParameterNameToSource(string parameterName, string parameterValue)
    {
        // Every parameter except the source must pass IsIpv4Address before a command is built,
        // e.g. a gateway of "10.0.0" throws a bad-request exception with that parameter's message.
        if (parameterName != IP_ADDRESS_SOURCE && !IsIpv4Address(parameterValue))
        {
            throw new VallalinBadRequestException(GerErrorDescriptionByParamterName(parameterName));
        }

        string result;
        switch (parameterName)
        {
            case IP_ADDRESS_SOURCE:
                // Any value other than STATIC_ADDRESS, null included, maps to dhcp.
                string ipSrc = parameterValue == STATIC_ADDRESS ? "static" : "dhcp";
                result = "command:ipmitool -I lanplus -H {IP} -U {LOGIN} -P {PASS} lan set 1 ipsrc " + ipSrc;
                break;
            case IP_ADDRESS:
                result = "command:ipmitool -I lanplus -H {IP} -U {LOGIN} -P {PASS} lan set 1 ipaddr " + parameterValue;
                break;
            case DEFAULT_GATEWAY_IP:
                result = "command:ipmitool -I lanplus -H {IP} -U {LOGIN} -P {PASS} lan set 1 defgw ipaddr " + parameterValue;
                break;
            case SUBNET_MASK:
                result = "command:ipmitool -I lanplus -H {IP} -U {LOGIN} -P {PASS} lan set 1 netmask " + parameterValue;;
                break;
            default:
                throw new ArgumentException();
        }

        // Swaps the bare tool name for the configured path, so with path P the command becomes
        // "command:P -I lanplus ...".
        result = result.Replace("ipmitool ", _configService.IpmiToolPath + " ");
        
        return result;
    }

    private static bool IsIpv4Address(string? value)
    {
        return value != null && Regex.IsMatch(value, @"^\d{1,3}(\.\d{1,3}){3}$");
    }
    
    /// <summary>
    /// Any collector exception is swallowed and returned as null, which callers treat as a failed
    /// read or write; originValue chooses CollectOriginValue over CollectValue.
    /// </summary>
    private async Task<object?> CollectValueSafe(VariableInfo variable, HostInfo hostInfo, bool ignoreCache = false, bool originValue = false)
    {
        try
        {
            object? value = originValue
                ? await _valueCollector.CollectOriginValue(variable, hostInfo, ignoreCache).ConfigureAwait(false)
                : await _valueCollector.CollectValue(variable, hostInfo, ignoreCache).ConfigureAwait(false);
            return value;
        }

        catch (Exception)
        {
            return null;
        }
    }
}
