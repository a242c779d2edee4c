/*
 * Answers NetApp queries through an INetAppRunner. Each public method fetches one dataset from the
 * runner, applies a JSON path, and collapses the matches into a single CLR value through
 * PrepareJTokenResult. The datasets are the system, the drive list, the events, or an arbitrary
 * named request, fetched with the given cache, stub and logging options. Only RequestEventCount
 * skips the path step and returns a count instead.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Vallalin.Common.ServiceInterfaces;
using Vallalin.Common.Stubs;
using Vallalin.Common.Types;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Vallalin.Inventory.Data.NetAppSource
{
    public class NetAppSourceUtil
    {
        private readonly INetAppRunner runner;

        public NetAppSourceUtil(INetAppRunner runner)
        {
            this.runner = runner;
        }

        /// <summary>
        /// Maps a JSON token to a CLR value. Strings are trimmed, integers become long and floats
        /// become double. Token types not listed, such as null or object, become an empty string.
        /// </summary>
        private object GetTokenValue(JToken token)
        {
            switch (token.Type)
            {
                case JTokenType.Boolean:
                    return token.Value<bool>();
                case JTokenType.String:
                    return token.Value<string>().Trim();
                case JTokenType.Integer:
                    return token.Value<long>();
                case JTokenType.Float:
                    return token.Value<double>();
                case JTokenType.Array:
                    return token.ToObject<object[]>();
                case JTokenType.Date:
                    return token.Value<DateTime>();
                default:
                    return "";
            }
        }

        /// <summary>
        /// Collapses matches into one value. Null or no matches give null, and one match gives its
        /// converted value. Several matches give their string forms joined by ", ": for example, 3,
        /// " a " and true become "3, a, True".
        /// </summary>
        private object? PrepareJTokenResult(IEnumerable<JToken> token)
        {
            if (token == null) return null;

            var tokens = token.ToArray();

            if (!tokens.Any()) return null;

            if (tokens.Length == 1)
            {
                return GetTokenValue(tokens.First());
            }

            var outputList = new List<string>();
            foreach (var t in tokens)
            {
                outputList.Add(GetTokenValue(t).ToString());
            }

            return string.Join(", ", outputList);
        }

        /// <summary>
        /// The JSON path is evaluated against the system document's Json, for example "$.name" for
        /// a top-level field.
        /// </summary>
        public async Task<object> RequestSystemVariable(HostInfo hostInfo, string varJsonPath, bool ignoreCache, StubMode stubMode, bool extendedLogging = false)
        {
            var system = await runner.RequestSystemAsyncEx(hostInfo, ignoreCache, stubMode, extendedLogging);
            var json = system.Json;

            var token = json.SelectTokens(varJsonPath);

            return PrepareJTokenResult(token);
        }

        /// <summary>
        /// Unlike RequestDrivesVariable, searchCommand runs against the whole drive list, so the
        /// caller's path does its own filtering, for example by tray and slot.
        /// </summary>
        public async Task<object> RequestDrivesByTrayRefSlotVariable(HostInfo hostInfo, string searchCommand,
            bool ignoreCache, StubMode stubMode, bool extendedLogging)
        {
            var drives = await runner.RequestDrivesAsyncEx(hostInfo, ignoreCache, stubMode, extendedLogging);
            var disks = drives.ListJson;

            var token = disks.SelectTokens(searchCommand);

            return PrepareJTokenResult(token);
        }

        public async Task<object> RequestDrivesVariable(HostInfo hostInfo, string driveRef, string varJsonPath,
            bool ignoreCache, StubMode stubMode, bool extendedLogging = false)
        {
            var drives = await runner.RequestDrivesAsyncEx(hostInfo, ignoreCache, stubMode, extendedLogging);
            var disks = drives.ListJson;

            // The drive ref is pasted into the filter unescaped, so it must not contain a single
            // quote. With no matching drive, disk is null and the result is null.
            var disk = disks.SelectToken("$[?(@.driveRef == '" + driveRef + "')]");

            if (disk == null) return null;

            // The path is relative to the matched drive object, not to the drive list.
            var token = disk.SelectTokens(varJsonPath);

            return PrepareJTokenResult(token);
        }
        
        /// <summary>
        /// The path is evaluated across every drive, so a per-drive field with several drives
        /// yields a comma-joined string.
        /// </summary>
        public async Task<object> RequestAllDrivesVariable(HostInfo hostInfo, string varJsonPath,
            bool ignoreCache, StubMode stubMode, bool extendedLogging = false)
        {
            var drives = await runner.RequestDrivesAsyncEx(hostInfo, ignoreCache, stubMode, extendedLogging);
            var disks = drives.ListJson;

            var tokens = disks.SelectTokens(varJsonPath);

            return PrepareJTokenResult(tokens);
        }


        /// <summary>
        /// lastEvent is passed through to the runner. The count of returned events is boxed as long
        /// to match the integer type that GetTokenValue uses.
        /// </summary>
        public async Task<object> RequestEventCount(HostInfo hostInfo, bool ignoreCache, StubMode stubMode,
            int lastEvent = 0, bool extendedLogging = false)
        {
            var events = await runner.RequestEventsAsyncEx(hostInfo, ignoreCache, stubMode, lastEvent, extendedLogging);

            return (long)events.Count;
        }

        /// <summary>
        /// anyCommand names the request given to the runner, and searchCommand is the JSON path
        /// applied to its token.
        /// </summary>
        public async Task<object> RequestAny(HostInfo hostInfo, string anyCommand, string searchCommand,
            bool ignoreCache, StubMode stubMode,
            int lastEvent = 0, bool extendedLogging = false)
        {
            var any = await runner.RequestAnyEx(hostInfo, anyCommand, ignoreCache, stubMode, extendedLogging);
            var disks = any.JToken;

            var token = disks.SelectTokens(searchCommand);

            return PrepareJTokenResult(token);
        }
    }
}
