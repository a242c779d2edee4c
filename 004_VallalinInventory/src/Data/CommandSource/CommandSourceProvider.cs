/*
 * Turns a source string such as "command:json:name:cmd" into a SourceCommand, runs its command
 * text through the injected shell runner, and reduces the output to one value by result type.
 * RetrieveDataAsync drives the flow: ParseCommand picks the type and strips the prefix from both
 * the real and stub texts, and ExecuteCommand runs the shell call and then either returns the raw
 * output or hands it to the JSON, switch or hex parser. All work is synchronous and the returned
 * task is already complete.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using Vallalin.Common.Exceptions;
using Vallalin.Common.Extensions;
using Vallalin.Common.Ipmi;
using Vallalin.Common.Profile;
using Vallalin.Common.Shell;
using Vallalin.Common.Stubs;
using Vallalin.Common.Types;
using Vallalin.Common.Utils;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Vallalin.Inventory.Data.CommandSource;

public class CommandSourceProvider : IVallalinSource
{
    /// <summary>
    /// Injected runner that receives both the real and stub command text; apart from the logger it
    /// is the provider's only state.
    /// </summary>
    private readonly IShellRunner shellRunner;
    private log4net.ILog _log = log4net.LogManager.GetLogger(typeof(CommandSourceProvider));

    public CommandSourceProvider(IShellRunner shellRunner)
    {
        this.shellRunner = shellRunner;
    }

    /// <summary>
    /// Parsing errors surface as HostDataException, or as FormatException for a non-numeric list
    /// index, before any shell call is made.
    /// </summary>
    public Task<ReceivedData> RetrieveDataAsync(
        string source,
        string stubSource,
        HostInfo hostInfo,
        bool ignoreCache,
        StubMode stubMode,
        string statusSource = null,
        bool extendedLogging = false,
        bool throwOnError = false
    )
    {
        SourceCommand command = ParseCommand(source, stubSource);
        ReceivedData receivedData = ExecuteCommand(hostInfo, command, ignoreCache, extendedLogging);

        // The trimmed text of the final value is checked, so for Json, Switch or HexString results
        // the error check sees the extracted value, not the raw shell output.
        if (throwOnError)
        {
            var responseText = receivedData.Value?.ToString()?.TrimEx();
            if (IpmiResponseAnalyzer.IsError(responseText))
            {
                throw new VallalinException(responseText);
            }
        }

        return Task.FromResult(receivedData);
    }


    /// <summary>
    /// The source is split on ':' and its part count and second part choose the form: two parts
    /// give a Simple command, more parts name a type in the second part, matched
    /// case-insensitively. Because the split also cuts the command itself, a command whose text
    /// holds a colon must use a typed form. Each typed branch rebuilds its exact prefix and removes
    /// it from both texts, so the stub must carry the same prefix to come out bare.
    /// </summary>
    private static SourceCommand ParseCommand(string command, string stubCommand)
    {
        var split = command.Split(":");
        if (split.Length < 2)
            throw new HostDataException("too few parts in command: " + command);

        if (split.Length == 2)
        {
            // E.g. "command:ipmitool mc info" gives "ipmitool mc info"; only the literal
            // "command:" is removed.
            string cmdText = command.Replace("command:", "");
            return new SourceCommand
            {
                CommandText = cmdText,
                StubCommandText = stubCommand.Replace("command:", ""),
                ResultType = CommandResultType.Simple
            };
        }

        switch (split[1].ToLower())
        {
            case "json":
            {
                // E.g. "command:json:temp:cat a:b" gives key "temp" and command "cat a:b"; only
                // the rebuilt prefix is removed, so this form lets the command keep colons.
                var responseVarName = split[2];
                var response = $"{split[0]}:{split[1]}:{split[2]}:";
                var actualCommand = command.Replace(response, "");
                if (string.IsNullOrWhiteSpace(actualCommand) || string.IsNullOrWhiteSpace(responseVarName))
                    throw new HostDataException("command is not well formed: " + command);
                var actualStubCommand = stubCommand.Replace(response, "");
                return new SourceCommand
                {
                    CommandText = actualCommand,
                    StubCommandText = actualStubCommand,
                    ResultType = CommandResultType.Json,
                    ResultParamName = responseVarName
                };
            }

            // E.g. "command:json_list_item:0:name:cmd" selects element 0 and its key "name"; a
            // colon in the command would raise the part count and end in the rejecting case below.
            case "json_list_item" when split.Length == 5:
            {
                var jsonIndex = int.Parse(split[2]);
                var responseVarName = split[3];
                var response = $"{split[0]}:{split[1]}:{split[2]}:{split[3]}:";
                var actualCommand = command.Replace(response, "");
                if (string.IsNullOrWhiteSpace(actualCommand) || string.IsNullOrWhiteSpace(responseVarName))
                    throw new HostDataException("command is not well formed: " + command);
                var actualStubCommand = stubCommand.Replace(response, "");
                return new SourceCommand
                {
                    CommandText = actualCommand,
                    StubCommandText = actualStubCommand,
                    ResultType = CommandResultType.Json,
                    ArrayIndex = jsonIndex,
                    ResultParamName = responseVarName
                };
            }

            // E.g. "command:json_list_item:1:cmd" has no key, so the whole element at index 1 is
            // returned.
            case "json_list_item" when split.Length == 4:
            {
                var jsonIndex = int.Parse(split[2]);
                var response = $"{split[0]}:{split[1]}:{split[2]}:";
                var actualCommand = command.Replace(response, "");
                if (string.IsNullOrWhiteSpace(actualCommand))
                    throw new HostDataException("command is not well formed: " + command);
                var actualStubCommand = stubCommand.Replace(response, "");
                return new SourceCommand
                {
                    CommandText = actualCommand,
                    StubCommandText = actualStubCommand,
                    ResultType = CommandResultType.Json,
                    ArrayIndex = jsonIndex,
                };
            }

            // Any other part count for json_list_item is rejected.
            case "json_list_item":
                throw new HostDataException("command is not well formed: " + command);

            case "switch":
            {
                // The third part holds the whole condition list, e.g. "up=1|down=0|?", so
                // conditions cannot contain ':'.
                var responseVarName = split[2];
                var response = $"{split[0]}:{split[1]}:{split[2]}:";
                var actualCommand = command.Replace(response, "");
                if (string.IsNullOrWhiteSpace(actualCommand) || string.IsNullOrWhiteSpace(responseVarName))
                    throw new HostDataException("command is not well formed: " + command);
                var actualStubCommand = stubCommand.Replace(response, "");
                return new SourceCommand
                {
                    CommandText = actualCommand,
                    StubCommandText = actualStubCommand,
                    ResultType = CommandResultType.Switch,
                    ResultParamName = responseVarName
                };
            }

            case "hex_string":
            {
                // Only the two-part prefix is removed, so the hex command may itself contain
                // colons.
                var response = $"{split[0]}:{split[1]}:";
                var actualCommand = command.Replace(response, "");
                if (string.IsNullOrWhiteSpace(actualCommand))
                    throw new HostDataException("command is not well formed: " + command);
                var actualStubCommand = stubCommand.Replace(response, "");
                return new SourceCommand
                {
                    CommandText = actualCommand, StubCommandText = actualStubCommand, ResultType = CommandResultType.HexString
                };
            }

            default:
                throw new HostDataException("command result type unknown: " + command);
        }
    }

    private ReceivedData ExecuteCommand(HostInfo hostInfo, SourceCommand source, bool ignoreCache,
        bool extendedLogging = false)
    {
        var command = source.CommandText;
        var stubCommand = source.StubCommandText;
        // Only the Output of the shell result is used below.
        var shellResult = shellRunner.Execute(command, ignoreCache, stubCommand, hostInfo, extendedLogging, true);
        var resText = shellResult.Output;
        switch (source.ResultType)
        {
            case CommandResultType.Simple:
                // In every branch Value and OriginValue are set to the same object.
                return new ReceivedData { Value = resText, OriginValue = resText };
            case CommandResultType.Json:
            {
                var res = ParseCommandResultJson(source, resText);
                return new ReceivedData { Value = res, OriginValue = res };
            }
            case CommandResultType.Switch:
            {
                var res = ParseCommandResultSwitch(source, resText);
                return new ReceivedData { Value = res, OriginValue = res };
            }
            case CommandResultType.HexString:
            {
                var res = ParseCommandResultHexString(source, resText);
                return new ReceivedData { Value = res, OriginValue = res };
            }
            default:
                throw new HostDataException($"invalid command result type {source.ResultType}");
        }
    }

    private object ParseCommandResultHexString(SourceCommand source, string text)
    {
        // Output that IpmiRawOutputUtil rejects yields null instead of an exception; valid output
        // is read as hex bytes and returned as ASCII text.
        if (!IpmiRawOutputUtil.IsOutputValid(text))
        {
            return null;
        }

        var hexUtils = new HexUtils();
        var bytes = hexUtils.HexStringToBytes(text);
        return hexUtils.BytesToAsciiString(bytes);
    }

    private object ParseCommandResultSwitch(SourceCommand source, string text)
    {
        if (!IpmiRawOutputUtil.IsOutputValid(text))
        {
            return null;
        }

        // ResultParamName has the form "key=value|...|default": keys are tried in order and the
        // first found as a case-sensitive substring of the output wins. E.g. "up=1|down=0|?" with
        // output "link down" returns "0", and with "link unknown" returns "?". Entries without
        // exactly one '=' are skipped.
        var conditions = source.ResultParamName.Split("|");
        var defaultValueStr = conditions.Last();
        // A single entry is the default alone and is returned for any valid output.
        if (conditions.Length == 1) return defaultValueStr;
        foreach (var j in Enumerable.Range(0, conditions.Length - 1))
        {
            var condition = conditions[j].Split("=");
            if (condition.Length != 2)
                continue;
            if (text.Contains(condition[0])) return condition[1];
        }

        return defaultValueStr;
    }

    private object ParseCommandResultJson(SourceCommand source, String resText)
    {
        try
        {
            // Starts as an empty object, so an out-of-range index leaves a node in which every key
            // lookup misses.
            JToken node = new JObject();
            var root = JToken.Parse(resText);
            // A scalar root such as 42 or "text" is replaced by an empty object, so it cannot be
            // returned as a value.
            if (root.Type != JTokenType.Object && root.Type != JTokenType.Array)
            {
                root = new JObject();
            }

            if (source.ArrayIndex != null && root is JArray)
            {
                var node1 = (JArray)root;
                if (source.ArrayIndex.Value < node1.Count)
                {
                    // An element that is not an object, such as a number, also becomes an empty
                    // object.
                    node = node1[source.ArrayIndex.Value] as JObject ?? new JObject();
                }
                else
                {
                    _log.Debug($"command's index out of range {source.CommandText} index {source.ArrayIndex} json array len {node1.Count}");
                }
            }
            else
            {
                // Reached when no index is given or the root is an object; an index on an object
                // root is then ignored.
                node = root;
            }

            if (string.IsNullOrEmpty(source.ResultParamName))
            {
                return node;
            }
            else if (source.ResultParamName.StartsWith('$'))
            {
                // Paths starting with '$' are JSONPath; ';' stands in for ':' because ParseCommand
                // splits sources on ':'.
                var path = source.ResultParamName.Replace(';', ':');
                var param = node.SelectToken(path);
                if (param == null)
                    return null;
                // Scalars come back as string, long or float; arrays and objects come back as the
                // JToken itself.
                return param.Type switch
                {
                    JTokenType.String => param.Value<string>(),
                    JTokenType.Integer => param.Value<long>(),
                    JTokenType.Float => param.Value<float>(),
                    _ => param
                };
            }
            else if (node is JObject jObject && jObject.ContainsKey(source.ResultParamName))
            {
                var param = node[source.ResultParamName];
                // Unlike the '$' branch, non-scalar values are returned as their JSON text, not as
                // a token.
                return param.Type switch
                {
                    JTokenType.String => param.Value<string>(),
                    JTokenType.Integer => param.Value<long>(),
                    JTokenType.Float => param.Value<float>(),
                    _ => param.ToString()
                };
            }
            else
            {
                _log.Debug("command's result does not contain attribute " + source.ResultParamName);
                return null;
            }
        }
        catch (JsonReaderException exception)
        {
            // Text that is not valid JSON is logged and yields null instead of failing the
            // retrieval.
            _log.Debug($"command's result must be a valid json: '{source.CommandText}': " + exception);
            return null;
        }
    }
}
