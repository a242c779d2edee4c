/*
 * Manages BMC user accounts over IPMI by running ipmitool commands through the value collector.
 * Reads run "user list" on one channel, or probe channels 0 through 8 until a response parses into
 * accounts, and mark the account whose login equals the host's ManagementLogin as Active. Writes
 * turn a parameter name into a command template with {IP}, {LOGIN} and {PASS} placeholders and
 * fill these with the host's address and credentials. The command runs with the cache ignored, and
 * success is judged from its text output. Creation is refused, and deletion sets the slot's name
 * to an empty string.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Vallalin.Common.ApiModels.Host;
using Vallalin.Common.Enums;
using Vallalin.Common.Exceptions;
using Vallalin.Common.Ipmi;
using Vallalin.Common.Profile;
using Vallalin.Common.Services.Config;
using Vallalin.Common.Types;
using Vallalin.Dal.DB.Entities;
using Vallalin.Inventory.DeviceModels;
using log4net;

namespace Vallalin.SharedLogic.HostBmcAccount
{
    internal class HostBmcIpmiAccountManager : HostBmcAccountManagerBase, IHostBmcAccountManager
    {
        private const string PARAMETER_LOGIN = "LOGIN";
        private const string PARAMETER_PASSWORD = "PASSWORD";
        private const string PARAMETER_PRIVILEGE = "PRIVILEGE";
        /// <summary>
        /// ENABLE carries no value of its own; it only selects the "user enable" command.
        /// </summary>
        private const string VIRTUAL_PARAMETER_ENABLE = "ENABLE";
        
        private readonly HostInfoFactory _hostInfoFactory;
        private readonly IValueCollector _valueCollector;
        private readonly ConfigService _configService;
        private readonly ILog _log = LogManager.GetLogger(typeof(HostBmcIpmiAccountManager));
        
        public HostBmcIpmiAccountManager(
            HostInfoFactory hostInfoFactory,
            IValueCollector valueCollector,
            ConfigService configService)
        {
            _hostInfoFactory = hostInfoFactory;
            _valueCollector = valueCollector;
            _configService = configService;
        }

        /// <summary>
        /// Given a channel, only that channel is tried and any failure throws. Without one,
        /// channels 0 to 8 are tried in order and the first non-empty parsed list wins. Only the
        /// attempt on channel 8 may throw, so a device answering on channel 1 returns after two
        /// attempts.
        /// </summary>
        public override async Task<HostBmcAccountsModel> GetAll(HostEntity host, int? channel)
        {
            if (channel != null)
            {
                var triedWithChannel = await TryGetAccountsWithChannel(channel.Value, host, true).ConfigureAwait(false);
                return triedWithChannel;
            }
            for (var i = 0; i <= 8; i++)
            {
                var triedWithChannel = await TryGetAccountsWithChannel(i, host, i == 8).ConfigureAwait(false);
                if (triedWithChannel != null)
                {
                    return triedWithChannel;
                }
            }
            throw new VallalinBadRequestException("Данное устройство не поддерживает управление учетными записями BMC");
        }

        /// <summary>
        /// The method is not async, so the exception is thrown at call time rather than carried in
        /// a faulted task.
        /// </summary>
        public override Task Create(HostEntity host, HostBmcAccountWriteModel hostBmcAccountModel)
        {
            throw new VallalinBadRequestException("Not possible to create BMC account using ipmi protocol");
        }

        /// <summary>
        /// Only fields that differ are written, in the order login, password, privilege. Each
        /// UpdateImpl throws on failure, which stops the later steps while earlier writes stay on
        /// the device. If anything was written, the slot is enabled last. Only the privilege and
        /// enable commands receive the channel.
        /// </summary>
        public override async Task Update(HostEntity host, HostBmcAccountReadModel prevModel, HostBmcAccountWriteModel newModel, int? channel = null)
        {
            var hostInfo = _hostInfoFactory.Create(host, _configService.IpmiToolPath);
            
            var changed = false;
            if (prevModel.Login != newModel.Login)
            {
                await UpdateImpl(hostInfo, PARAMETER_LOGIN, newModel.Login, newModel.Id).ConfigureAwait(false);
                changed = true;
            }
            if (!string.IsNullOrEmpty(newModel.Password))
            {
                await UpdateImpl(hostInfo, PARAMETER_PASSWORD, newModel.Password, newModel.Id).ConfigureAwait(false);
                changed = true;
            }
            if (prevModel.UserLevel != newModel.UserLevel)
            {
                // The numeric value of UserLevel becomes the privilege, so an enum value of 4
                // yields privilege=4.
                await UpdateImpl(hostInfo, PARAMETER_PRIVILEGE, ((int)newModel.UserLevel).ToString(), newModel.Id, channel).ConfigureAwait(false);
                changed = true;
            }
            if (changed)
            {
                await UpdateImpl(hostInfo, VIRTUAL_PARAMETER_ENABLE, "true", newModel.Id, channel).ConfigureAwait(false);
            }
        }

        public override Task Delete(HostEntity host, int accountId)
        {
            var hostInfo = _hostInfoFactory.Create(host, _configService.IpmiToolPath);
            // Clearing the slot's name serves as deletion. It uses the LOGIN path, so success
            // requires empty command output.
            return UpdateImpl(hostInfo, PARAMETER_LOGIN, string.Empty, accountId);
        }
        
        /// <summary>
        /// Success rules differ by parameter. LOGIN and ENABLE need non-null, empty output.
        /// PASSWORD and PRIVILEGE need text containing "successful". A null output, which
        /// CollectValueSafe returns on any exception, fails both rules.
        /// </summary>
        private async Task UpdateImpl(HostInfo hostInfo, string parameterName, string parameterValue, int id, int? channel = null)
        {
            var variable = CreateVariableToWrite(parameterName, parameterValue, hostInfo, id, channel);
            // The password is masked as *** in the log lines and in the exception message.
            var loggedValue = parameterName == PARAMETER_PASSWORD ? "***" : parameterValue;

            var output = await CollectValueSafe(variable, hostInfo, true).ConfigureAwait(false);
            if (parameterName == PARAMETER_LOGIN || parameterName == VIRTUAL_PARAMETER_ENABLE)
            {
                if (output != null && string.IsNullOrEmpty(output.ToString()))
                {
                    _log.Info($"Successfully update parameter '{parameterName}' with value '{loggedValue}'");
                }
                else
                {
                    _log.Error($"Error during update '{parameterName}' with value '{loggedValue}'. {Environment.NewLine}{output}");
                    throw new VallalinBadRequestException($"Невозможно обновить {parameterName} параметр значением '{loggedValue}'");
                }
            }
            else
            {
                var outputStr = output?.ToString();
                if (!string.IsNullOrEmpty(outputStr) && outputStr.Contains("successful"))
                {
                    _log.Info($"Successfully update parameter '{parameterName}' with value '{loggedValue}'");
                }
                else
                {
                    _log.Error($"Error during update '{parameterName}' with value '{loggedValue}'. {Environment.NewLine}{output}");
                    throw new VallalinBadRequestException($"Error during update {parameterName} parameter with value '{loggedValue}'");
                }
            }
        }

        private async Task<HostBmcAccountsModel> TryGetAccountsWithChannel(int channel, HostEntity host, bool throwIfNotFound)
        {
            var hostInfo = _hostInfoFactory.Create(host, _configService.IpmiToolPath);
            // The doubled braces leave literal {IP}, {LOGIN} and {PASS} placeholders, and only the
            // channel number is inserted here.
            var variable = CreateVariable($"command:ipmitool -I lanplus -H {{IP}} -U {{LOGIN}} -P {{PASS}} user list {channel}");
            // A failed collect yields null, which ParseUserList rejects. That lands in the catch
            // below like an unparsable response.
            var userList = await CollectValueSafe(variable, hostInfo, true).ConfigureAwait(false);
            try
            {
                var accounts = ParseUserList(userList);
                // If no account's login matches ManagementLogin, none is marked Active.
                var activeModel = accounts.FirstOrDefault(x => x.Login == host.ManagementLogin);
                if (activeModel != null)
                {
                    activeModel.Active = true;
                }
                var res = new HostBmcAccountsModel
                {
                    Accounts = accounts,
                    Channel = channel,
                };
                return res;
            }
            catch (Exception ex)
            {
                _log.Error($"Error on parsing user list response (device does not support it) {Environment.NewLine}{ex}");
                if (throwIfNotFound)
                {
                    throw new VallalinBadRequestException("Данное устройство не поддерживает управление учетными записями BMC");
                }
            }
            return null;
        }

        /// <summary>
        /// The template with placeholders is kept as StubSource and the filled command as Source,
        /// with no source or status transformers.
        /// </summary>
        private VariableInfo CreateVariableToWrite(string parameterName, string parameterValue, HostInfo hostInfo, int id, int? channel = null)
        {
            var variable = new VariableInfo();
            var variableSource = new VariableSource();
            var stubSource = ParameterNameToSource(parameterName, parameterValue, id, channel);
            variableSource.StubSource = stubSource;
            var source = stubSource.Replace("{IP}", hostInfo.Hostname).Replace("{LOGIN}", hostInfo.Username).Replace("{PASS}", hostInfo.Password);
            variableSource.Source = source;
            variableSource.SourceTransformers = Array.Empty<ISourceTransform>();
            variableSource.StatusTransformers = Array.Empty<ISourceTransform>();
            variable.Source = variableSource;
            variable.Type = "STRING";

            return variable;
        }

        /// <summary>
        /// An unknown parameter name throws ArgumentException. Login and password values are
        /// wrapped by QuoteArgument, while the ids and the numeric privilege are inserted as they
        /// are.
        /// </summary>
        private string ParameterNameToSource(string parameterName, string parameterValue, int id, int? channel = null)
        {
            string res;
            switch (parameterName)
            {
                case PARAMETER_LOGIN:
                    res = $"command:ipmitool -I lanplus -H {{IP}} -U {{LOGIN}} -P {{PASS}} user set name {id} {QuoteArgument(parameterValue)}";
                    break;
                case PARAMETER_PASSWORD:
                    res = $"command:ipmitool -I lanplus -H {{IP}} -U {{LOGIN}} -P {{PASS}} user set password {id} {QuoteArgument(parameterValue)}";
                    break;
                case PARAMETER_PRIVILEGE:
                    res = $"command:ipmitool -I lanplus -H {{IP}} -U {{LOGIN}} -P {{PASS}} channel setaccess {channel} {id} callin=on ipmi=on privilege={parameterValue}";
                    break;
                case VIRTUAL_PARAMETER_ENABLE:
                    res = $"command:ipmitool -I lanplus -H {{IP}} -U {{LOGIN}} -P {{PASS}} user enable {id}";
                    break;
                default:
                    throw new ArgumentException();
            }
            // Swaps the leading "ipmitool " for the configured tool path, so the configured
            // executable is run.
            res = res.Replace("ipmitool ", _configService.IpmiToolPath + " ");
            return res;
        }

        /// <summary>
        /// Wraps the value in double quotes, as the process runner reads its arguments (no shell
        /// runs the command). Each embedded double quote becomes \" so it cannot end the argument
        /// early. A null value becomes "".
        /// </summary>
        private static string QuoteArgument(string value)
        {
            return "\"" + (value ?? string.Empty).Replace("\"", "\\\"") + "\"";
        }

        /// <summary>
        /// A null or empty response throws ArgumentException and zero parsed accounts throw
        /// VallalinException; TryGetAccountsWithChannel treats both as a channel without account
        /// support.
        /// </summary>
        private IReadOnlyList<HostBmcAccountReadModel> ParseUserList(object userList)
        {
            if (!string.IsNullOrEmpty(userList?.ToString()))
            {
                var accounts = UserListParser.Parse(userList.ToString());
                if (accounts.Count == 0)
                {
                    throw new VallalinException("empty user list");
                }
                return accounts;
            }
            throw new ArgumentException("Null or empty user list");
        }
        
        /// <summary>
        /// Any collector exception becomes null, so callers see failure only as a null value.
        /// ignoreCache is passed through, and each call in this class sets it to true.
        /// </summary>
        protected async Task<object> CollectValueSafe(VariableInfo variable, HostInfo hostInfo, bool ignoreCache = false)
        {
            try
            {
                var value = await _valueCollector.CollectOriginValue(variable, hostInfo, ignoreCache).ConfigureAwait(false);
                return value;
            }
            catch (Exception)
            {
                return null;
            }
        }
    }
}
