/*
 * Reads one IPMI value for a host from a source string shaped like "ipmi:<subtype>:<attribute>".
 * The string is parsed into an IpmiSourceCommand, and the subtype picks one of five executors.
 * Sensor states come straight from the IPMI client. The mc info, mc guid, fru and lan print
 * executors have the client build a real command and a stub command, run it through the shell
 * runner, and parse the key/value output with a subtype-specific parser. A missing sensor, missing
 * attribute or invalid output gives an empty ReceivedData rather than an exception. A value that
 * the response analyzer flags as an error is thrown instead.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using Vallalin.Common.Extensions;
using Vallalin.Common.Ipmi;
using Vallalin.Common.ServiceInterfaces;
using Vallalin.Common.Stubs;
using Vallalin.Common.Types;
using log4net;

namespace Vallalin.Inventory.Data.IpmiSource
{
    /// <summary>
    /// Parsed form of an IPMI source. Type selects the executor, and ResultParamName is the sensor
    /// name or attribute key that is looked up in that executor's output.
    /// </summary>
    public class IpmiSourceCommand
    {
        public IpmiCommandType Type;
        public string ResultParamName;
    }


    public class IpmiSourceProvider : IVallalinSource
    {
        private readonly IIpmiClient ipmiClient;
        private readonly Common.Shell.IShellRunner shellRunner;
        private ILog _log = LogManager.GetLogger(typeof(IpmiSourceProvider));


        public IpmiSourceProvider(IIpmiClient ipmiClient, Common.Shell.IShellRunner shellRunner)
        {
            this.ipmiClient = ipmiClient;
            this.shellRunner = shellRunner;
        }

        /// <summary>
        /// All work runs synchronously and is wrapped in a completed task. A malformed source or an
        /// unsupported subtype throws HostDataException from the parse step before anything runs on
        /// the host.
        /// </summary>
        public Task<Common.Profile.ReceivedData> RetrieveDataAsync(string source, string stubSource,
            HostInfo hostInfo,
            bool ignoreCache, StubMode stubMode, string statusSource = null, bool extendedLogging = false,
            bool throwOneError = false)
        {
            var parsedSource = ParseIpmiCommand(source);

            Common.Profile.ReceivedData commandResult = null;
           
            switch (parsedSource.Type)
            {
                case IpmiCommandType.IpmiSensorStates:
                    commandResult = ExecuteIpmiSensorStates(parsedSource, hostInfo, ignoreCache,
                        extendedLogging);
                    break;
                case IpmiCommandType.IpmiMcInfo:
                    commandResult = ExecuteIpmiMcInfo(parsedSource, hostInfo, ignoreCache,
                        extendedLogging);
                    break;
                case IpmiCommandType.IpmiFru:
                    // The FRU and lan print executors are called without extendedLogging, so they
                    // run with its default of false.
                    commandResult = ExecuteIpmiFru(parsedSource, hostInfo, ignoreCache);
                    break;
                case IpmiCommandType.LanPrint:
                    commandResult = ExecuteIpmiLanPrint(parsedSource, hostInfo, ignoreCache);
                    break;
                case IpmiCommandType.IpmiMcGuid:
                    commandResult = ExecuteIpmiMcGuid(parsedSource, hostInfo, ignoreCache, extendedLogging);
                    break;
                default:
                    throw new HostDataException("Unknown source type: " + source);
            }
            
            // Each executor returns null when its output is invalid or the requested key is
            // absent. Substituting an empty ReceivedData means callers get an object whose Value
            // is null, not a null result.
            if(commandResult==null)
                commandResult = new Common.Profile.ReceivedData();
            
            // Status is filled only for the exact string "value_state". For subtypes other than
            // sensor states IpmiSensorData is null, so Status and OriginStatus end up null.
            if(!string.IsNullOrEmpty(statusSource) && statusSource == "value_state")
            {
                commandResult.Status = commandResult?.IpmiSensorData?.State;
                commandResult.OriginStatus = commandResult?.IpmiSensorData?.State;
            }

            // The value is normalised to trimmed text so the error check sees the raw reply. A
            // null Value gives null here.
            var valueStr = commandResult.Value?.ToString()?.TrimEx();
            // When the analyzer recognises the text as an IPMI error reply, it is raised as a
            // VallalinException carrying that text, instead of being returned as data.
            if (IpmiResponseAnalyzer.IsError(valueStr))
            {
                throw new Common.Exceptions.VallalinException(valueStr, null);
            }


            return Task.FromResult(commandResult);
        }


        /// <summary>
        /// Fetches the host's full sensor list, honouring ignoreCache, and keeps the one whose Name
        /// equals ResultParamName. SingleOrDefault throws if two sensors share that name. The
        /// sensor object is attached so RetrieveDataAsync can copy its State into the status.
        /// </summary>
        private Common.Profile.ReceivedData ExecuteIpmiSensorStates(IpmiSourceCommand source, HostInfo host,
            bool ignoreCache, bool extendedLogging = false)
        {
            var sensorStates = ipmiClient.GetSensorStates(host, ignoreCache, host.IpmiToolInterface, extendedLogging);
            var sensor = sensorStates.SingleOrDefault(s => s.Name == source.ResultParamName);

            if (sensor == null)
            {
                _log.Debug($"ipmi sensor map does not contain {source.ResultParamName}");
                return null;
            }

            return new Common.Profile.ReceivedData()
            {
                Value = sensor.Value,
                OriginValue = sensor.Value,
                IpmiSensorData = sensor
            };
        }
        
        /// <summary>
        /// The real command receives the host name and credentials, while the stub command is built
        /// from the type and interface only. Output that fails IpmiRawOutputUtil.IsOutputValid, or
        /// that lacks the requested attribute, yields null.
        /// </summary>
        private Common.Profile.ReceivedData ExecuteIpmiMcInfo(IpmiSourceCommand source, HostInfo host, bool ignoreCache, bool extendedLogging = false)
        {
            var mcInfoCmd = ipmiClient.CreateCommandByType("mcInfo", host.Hostname, host.Username, host.Password, host.IpmiToolInterface);
            var mcInfoStubCmd = ipmiClient.CreateStubCommandByType("mcInfo", host.IpmiToolInterface);
            var output = shellRunner.Execute(mcInfoCmd, ignoreCache, mcInfoStubCmd,host, extendedLogging, true).Output;

            if (!IpmiRawOutputUtil.IsOutputValid(output))
            {
                _log.Debug($"ipmitool mc info command failed");
                return null;
            }
            var attributes = McInfoParser.ParseSimpleAttributes(output);

            if (!attributes.ContainsKey(source.ResultParamName))
            {
                _log.Debug($"ipmi mc info does not contain attribute {source.ResultParamName}");
                return null;
            }

            return new Common.Profile.ReceivedData()
            {
                Value = attributes[source.ResultParamName],
                OriginValue = attributes[source.ResultParamName]
            };
        }
        
        /// <summary>
        /// Follows the same flow as mc info and reuses McInfoParser on the mc guid output. When the
        /// attribute is missing, the raw output is also logged at debug level.
        /// </summary>
        private Common.Profile.ReceivedData ExecuteIpmiMcGuid(IpmiSourceCommand source, HostInfo host, bool ignoreCache, bool extendedLogging)
        {
            var mcGuidCmd = ipmiClient.CreateCommandByType("mc guid", host.Hostname, host.Username, host.Password, host.IpmiToolInterface);
            var mcGuidStubCmd = ipmiClient.CreateStubCommandByType("mc guid", host.IpmiToolInterface);
            var output = shellRunner.Execute(mcGuidCmd, ignoreCache, mcGuidStubCmd,host, extendedLogging, true).Output;

            if (!IpmiRawOutputUtil.IsOutputValid(output))
            {
                _log.Debug($"ipmitool mc guid command failed");
                return null;
            }
            var attributes = McInfoParser.ParseSimpleAttributes(output);

            if (!attributes.ContainsKey(source.ResultParamName))
            {
                _log.Debug($"result of command mc guid does not contain attribute {source.ResultParamName}");
                _log.Debug($"{output}");
                return null;
            }

            return new Common.Profile.ReceivedData()
            {
                Value = attributes[source.ResultParamName],
                OriginValue = attributes[source.ResultParamName]
            };
        }
        
        /// <summary>
        /// Same flow as mc info, but the "fru" output is split into attributes by FruParser.
        /// </summary>
        private Common.Profile.ReceivedData ExecuteIpmiFru(IpmiSourceCommand source, HostInfo host, bool ignoreCache, bool extendedLogging = false)
        {
            var fruCmd = ipmiClient.CreateCommandByType("fru", host.Hostname, host.Username, host.Password, host.IpmiToolInterface);
            var fruStubCmd = ipmiClient.CreateStubCommandByType("fru", host.IpmiToolInterface);
            var output = shellRunner.Execute(fruCmd, ignoreCache, fruStubCmd,host, extendedLogging, true).Output;

            if (!IpmiRawOutputUtil.IsOutputValid(output))
            {
                _log.Debug($"ipmitool fru command failed");
                return null;
            }
            var attributes = FruParser.ParseSimpleAttributes(output);

            if (!attributes.ContainsKey(source.ResultParamName))
            {
                _log.Debug($"ipmi fru does not contain attribute {source.ResultParamName}");
                return null;
            }

            return new Common.Profile.ReceivedData()
            {
                Value = attributes[source.ResultParamName],
                OriginValue = attributes[source.ResultParamName]
            };
        }

        /// <summary>
        /// Same flow as mc info, but the "lan print" output is split into attributes by
        /// LanPrintParser.
        /// </summary>
        private Common.Profile.ReceivedData ExecuteIpmiLanPrint(IpmiSourceCommand source, HostInfo host, bool ignoreCache, bool extendedLogging = false)
        {
            var lanCmd = ipmiClient.CreateCommandByType("lan print", host.Hostname, host.Username, host.Password, host.IpmiToolInterface);
            var lanStubCmd = ipmiClient.CreateStubCommandByType("lan print", host.IpmiToolInterface);
            var output = shellRunner.Execute(lanCmd, ignoreCache, lanStubCmd,host, extendedLogging, true).Output;

            if (!IpmiRawOutputUtil.IsOutputValid(output))
            {
                _log.Debug($"ipmitool lan print command failed");
                return null;
            }
            var attributes = LanPrintParser.ParseSimpleAttributes(output);

            if (!attributes.ContainsKey(source.ResultParamName))
            {
                _log.Debug($"ipmi lan print does not contain attribute {source.ResultParamName}");
                return null;
            }

            return new Common.Profile.ReceivedData()
            {
                Value = attributes[source.ResultParamName],
                OriginValue = attributes[source.ResultParamName]
            };
        }

        /// <summary>
        /// Example: "ipmi:mcInfo:SEL firmware version" splits into three parts. Removing the prefix
        /// "ipmi:mcInfo:" leaves the attribute "SEL firmware version", and the lowercased subtype
        /// "mcinfo" maps to IpmiMcInfo. For "ipmi:fru:a:b" the split gives four parts, but removing
        /// "ipmi:fru:" still leaves the attribute "a:b".
        /// </summary>
        private IpmiSourceCommand ParseIpmiCommand(string command)
        {
            //parsing command format like: ipmi:mcInfo:SEL firmware version
            var parts = command.Split(":");
            // Fewer than three parts, for example "ipmi:fru", is rejected. More than three parts
            // is accepted because the attribute may contain colons.
            if (parts.Length < 3)
                throw new HostDataException("ipmi command must have exact 3 parts: " + command);
            
            //cutting off result for cases when result value contains ':' symbols
            var commandWithoutResultString = $"{parts[0]}:{parts[1]}:";
            var clearResult = command.Replace(commandWithoutResultString, "");
            
            // A source such as "ipmi:fru:" or "ipmi:fru:  " leaves a blank attribute name and is
            // rejected.
            if (string.IsNullOrWhiteSpace(clearResult))
                throw new HostDataException("command is not well formed: " + command + " (attr name empty)");

            // The subtype is matched case-insensitively, and the first part is not checked. The
            // lan print subtype contains a space, so its source reads "ipmi:lan
            // print:<attribute>".
            switch (parts[1].ToLower())
            {
                case "sensorstates":
                    return new IpmiSourceCommand()
                    {
                        Type = IpmiCommandType.IpmiSensorStates,
                        ResultParamName = clearResult
                    };
                case "mcinfo":
                    return new IpmiSourceCommand
                    {
                        Type = IpmiCommandType.IpmiMcInfo,
                        ResultParamName = clearResult
                    };
                case "fru":
                    return new IpmiSourceCommand
                    {
                        Type = IpmiCommandType.IpmiFru, 
                        ResultParamName = clearResult
                    };
                case "lan print":
                    return new IpmiSourceCommand
                    {
                        Type = IpmiCommandType.LanPrint, 
                        ResultParamName = clearResult
                    };
                case "mcguid":
                    return new IpmiSourceCommand()
                    {
                        Type = IpmiCommandType.IpmiMcGuid,
                        ResultParamName = clearResult
                    };
                default:
                    throw new HostDataException("This ipmi command subtype is not supported: " + command);
            }
        }
    }
}
