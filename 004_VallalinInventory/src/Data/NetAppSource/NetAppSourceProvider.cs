/*
 * Turns a colon-separated NetApp source string into a SourceNetApp descriptor and dispatches it to
 * the matching NetAppSourceUtil request. RetrieveDataAsync runs ParseCommand and then
 * ExecuteCommand. The second segment, compared case-insensitively, selects system, drives, drive,
 * events or any; the first segment is not checked. ExecuteCommand maps each SourceNetAppType to
 * one util call and returns the result as both Value and OriginValue. RetrieveDataAsync is not
 * async and returns the execution task directly, so parse errors surface as a HostDataException
 * thrown synchronously rather than a faulted task.
 */
using System;
using Vallalin.Common.ServiceInterfaces;
using Vallalin.Common.Types;
using Vallalin.Common.Profile;
using System.Threading.Tasks;
using Vallalin.Common.Stubs;
using Exception = System.Exception;

namespace Vallalin.Inventory.Data.NetAppSource
{
    /// <summary>
    /// Parsed form of one source string. Which fields are filled depends on CommandType, and the
    /// rest stay null; the parser never sets Index.
    /// </summary>
    public class SourceNetApp
    {
        public SourceNetAppType CommandType;
        public int Index;

        /// <summary>
        /// Drive reference taken from the fourth segment of a drive:ref command.
        /// </summary>
        public string DriveRef;

        /// <summary>
        /// Remainder of the source after the command prefix; for events it holds the third segment
        /// instead.
        /// </summary>
        public string ParamName;

        /// <summary>
        /// Fourth segment of drive:trayref_slot and any commands, used as the search expression.
        /// </summary>
        public string SearchCommand;
        public string AnyCommand;
    }
	
    public class NetAppSourceProvider : IVallalinSource
    {
        /// <summary>
        /// Created once per provider around the injected runner; every command goes through it.
        /// </summary>
        private readonly NetAppSourceUtil _valueParser;

        public NetAppSourceProvider(INetAppRunner netAppRunner)
        {
           _valueParser = new NetAppSourceUtil(netAppRunner);            
        }

        /// <summary>
        /// stubSource, statusSource and throwOnError are part of the IVallalinSource signature and
        /// are not forwarded.
        /// </summary>
        public Task<ReceivedData> RetrieveDataAsync(string source, string stubSource, HostInfo hostInfo, bool ignoreCache, StubMode stubMode, 
            string statusSource = null, bool extendedLogging = false, bool throwOnError = false)
        {
            var command = ParseCommand(source);
            return ExecuteCommand(command, hostInfo, ignoreCache, stubMode, extendedLogging);
        }

        private static SourceNetApp ParseCommand(string command)
        {
            // Splitting on every colon spreads names that contain colons over several parts, so
            // the system, drives and drive:ref cases rebuild the name by stripping the prefix from
            // the original string instead of indexing.
            var src = command.Split(":");

            // Every kind needs at least three parts, e.g. netapp:system:x.
            if (src.Length < 3)
                throw new HostDataException("too few parts in command: " + command);

            string ParamName;

            switch (src[1].ToLower())
            {
                case "system":
                    {
                        // Example: netapp:system:model gives ParamName model. Replace removes
                        // every occurrence of the prefix, not only the leading one.
                        ParamName = command.Replace(src[0] + ":" + src[1] + ":", "");
                        return new SourceNetApp
                        {
                            CommandType = SourceNetAppType.SYSTEM,
                            ParamName = ParamName
                        };
                    }
                case "drives":
                    {
                        if (src.Length < 3)
                            throw new HostDataException("too few parts in command: " + command);

                        var CommandStart = $"{src[0]}:{src[1]}:";

                        // Example: netapp:drives:a:b gives ParamName a:b.
                        ParamName = command.Replace(CommandStart, "");
                        return new SourceNetApp
                        {
                            CommandType = SourceNetAppType.DRIVES,
                            ParamName = ParamName
                        };
                    }
                case "drive":
                    {
                        if (src.Length < 3)
                            throw new HostDataException("too few parts in command: " + command);

                        var kind = src[2];
                        switch (kind.ToLower())
                        {
                            // Example: netapp:drive:trayref_slot:Q gives SearchCommand Q; segments
                            // after the fourth are dropped.
                            case "trayref_slot":
                                {
                                    if (src.Length < 4)
                                        throw new HostDataException("too few parts in drive_trayindex_slot command: " + command);
                                    
                                    return new SourceNetApp
                                    {
                                        CommandType = SourceNetAppType.DRIVE_TRAYREF_SLOT,
                                        SearchCommand = src[3]
                                    };
                                }
                            case "ref":
                            {
                                // Five parts are needed: prefix, drive, ref, the drive reference
                                // and the parameter.
                                if (src.Length < 5)
                                    throw new HostDataException("too few parts in drive:ref command: " + command);

                                var driveRef = src[3];
                                
                                // Example: netapp:drive:ref:R7:status gives DriveRef R7 and
                                // ParamName status.
                                var CommandStart = $"{src[0]}:{src[1]}:{src[2]}:{driveRef}:";
                                
                                ParamName = command.Replace(CommandStart, "");
                                return new SourceNetApp
                                {
                                    CommandType = SourceNetAppType.DRIVE_REF,
                                    DriveRef = driveRef,
                                    ParamName = ParamName
                                };
                            }

                            default:
                                throw new HostDataException("invalid drive kind in command: " + command);
                        }
                    }
                case "events":
                {
                    // netapp:events:critical
                    string ID = src[2];
                    
                    // Only the third segment is kept, and ExecuteCommand does not read it for
                    // events.
                    return new SourceNetApp
                    {
                        CommandType = SourceNetAppType.EVENTS,
                        ParamName = ID
                    };
                }
                case "any":
                {
                    // netapp:any:system.json:$.data.story.generic.cluster_name
                    // netapp:any:9.8/system/snapmirror/relationships,queue-depth,26:state
                    // -извлечь Json, найти в нем параметр, взять его значение. Все это по имени поля "command": "9.8/system/snapmirror/relationships?fields=state,last_transfer_size// "
                    
                    string anyCommand = src[2];
                    // src[3] is read with no check beyond the three parts required above, so a
                    // three-part any command ends in IndexOutOfRangeException. Segments after the
                    // fourth are dropped. For netapp:any:system.json:$.x, AnyCommand is
                    // system.json and SearchCommand is $.x.
                    string searchCommand = src[3];
                    
                    return new SourceNetApp
                    {
                        AnyCommand = anyCommand,
                        SearchCommand = searchCommand,
                        CommandType = SourceNetAppType.ANY_COMMAND
                    };                    
                }
                default:
                {
                    // Unrecognized kinds such as netapp:volumes:x are rejected here.
                    throw new HostDataException("command result type unknown: " + command);
                }
            }
        }

        /// <summary>
        /// Each branch calls one util method with the parsed fields plus stubMode and
        /// extendedLogging.
        /// </summary>
        private async Task<ReceivedData> ExecuteCommand(SourceNetApp source, HostInfo hostInfo, bool ignoreCache, 
	        StubMode stubMode, bool extendedLogging = false)
        {
            switch (source.CommandType)
            {
                case SourceNetAppType.SYSTEM:
                {
                    var varValue = await _valueParser.RequestSystemVariable(hostInfo, source.ParamName, ignoreCache, stubMode, extendedLogging).ConfigureAwait(false);
                    // Value and OriginValue refer to the same object in every branch of this
                    // switch.
                    return new ReceivedData
                    {
                        Value = varValue,
                        OriginValue = varValue
                    };
                }
                case SourceNetAppType.DRIVE_REF:
                {
                    var varValue = await _valueParser.RequestDrivesVariable(hostInfo, source.DriveRef, source.ParamName, ignoreCache, stubMode, extendedLogging).ConfigureAwait(false);
                    return new ReceivedData
                    {
                        Value = varValue,
                        OriginValue = varValue
                    };
                }
                case SourceNetAppType.DRIVES:
                {
                    var varValue = await _valueParser.RequestAllDrivesVariable(hostInfo, source.ParamName, ignoreCache, stubMode, extendedLogging).ConfigureAwait(false);
                    return new ReceivedData
                    {
                        Value = varValue,
                        OriginValue = varValue
                    };
                }
                case SourceNetAppType.DRIVE_TRAYREF_SLOT:
                {
                    var varValue = await _valueParser.RequestDrivesByTrayRefSlotVariable(hostInfo, source.SearchCommand, ignoreCache, stubMode, extendedLogging).ConfigureAwait(false);
                    return new ReceivedData
                    {
                        Value = varValue,
                        OriginValue = varValue
                    };
                }
                case SourceNetAppType.EVENTS:
                {
                    // lastEvent is fixed at 0 here, and the parsed ParamName is not passed.
                    var varValue = await _valueParser.RequestEventCount(hostInfo, ignoreCache, stubMode, 0, extendedLogging);
                    return new ReceivedData
                    {
                        Value = varValue,
                        OriginValue = varValue
                    };
                }
                case SourceNetAppType.ANY_COMMAND:
                {
                    // Both the command and its search expression are handed to RequestAny.
                    var varValue = await _valueParser.RequestAny(hostInfo, source.AnyCommand, source.SearchCommand, ignoreCache, stubMode, 0, extendedLogging).ConfigureAwait(false);
                    return new ReceivedData
                    {
                        Value = varValue,
                        OriginValue = varValue
                    };
                }
                default:
                {
                    throw new HostDataException($"invalid command subtype {source.CommandType}");
                }
            }
        }
    }
}
