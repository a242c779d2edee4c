/*
 * Reads RAID controller and physical disk data over IPMI by running ipmitool raw 0x32 0xEF
 * commands through lanplus, decoding the hex replies into RaidInfo and PhysicalDiskInfo objects
 * and returning them as indented JSON. Both flows start with subcommand 1, which lists controller
 * ids. The controller flow then runs subcommand 2 for each controller, and the disk flow runs
 * subcommand 3 for one controller's device ids and subcommand 4 for each device. Each Run method
 * prints its result and returns exit code 0, while its Api twin returns the string, and both share
 * one Execute method through a result Func.
 */
using Vallalin.Common.Utils;
using torderio.Options;
using Newtonsoft.Json;

namespace torderio.Raid3450a2
{
    public class Raid3450a2 : CommandBase
    {
        // ReSharper disable once UnusedMember.Global
        internal static int RunPhysicalDisks(Options3450A2RAIDPD opts)
        {
            return ExecutePhysicalDisks(opts, pdListOutStr =>
            {
                Console.WriteLine(pdListOutStr);
                return 0;
            });
        }

        // ReSharper disable once UnusedMember.Global
        public static string RunPhysicalDisksApi(Options3450A2RAIDPD opts)
        {
            return ExecutePhysicalDisks(opts, pdListOutStr => pdListOutStr);
        }

        // ReSharper disable once UnusedMember.Global
        internal static int RunRaidControllers(Options3450A2RAID opts)
        {
            return ExecuteRaidControllers(opts, resOut =>
            {
                Console.WriteLine(resOut);
                return 0;
            });
        }

        // ReSharper disable once UnusedMember.Global
        public static string RunRaidControllersApi(Options3450A2RAID opts)
        {
            return ExecuteRaidControllers(opts, resOut => resOut);
        }

        /// <summary>
        /// Decodes a fixed sample reply and prints the resulting PhysicalDiskInfo, exercising
        /// ParsePhysicalDiskInfo without contacting any host.
        /// </summary>
        public static int RunTest(Options3450A2RAIDTEST opts)
        {
            var d = " 02 01 00 00 18 00 00 00 41 54 41 20 20 20 20 20\n 54 4f 53 48 49 42 41 20 4d 47 30 34 41 43 41 34\n 35 37 54 32 4b 35 55 4c 46 4a 4b 41 00 00 00 00\n 00 00 00 00 46 50 33 42 02 01 00 03 00 03 b0 be\n c0 d1 01 00 00 00 03 00 00 00 03 00 27 00 02 00\n 00 00 00";
            var pdInfo = ParsePhysicalDiskInfo(d);
            Console.WriteLine(JsonConvert.SerializeObject(pdInfo, Formatting.Indented));
            return 0;
        }

        private static T ExecuteRaidControllers<T>(Options3450A2RAID opts, Func<string, T> processResult)
        {
            // The password sits in plain text in the command, so the verbose echo goes through
            // MaskPassword.
            var command = $"ipmitool  -I lanplus -H {opts.Host} -U {opts.Username} -P {opts.Password} raw 0x32 0xEF 1 0 0";

            if (opts.Verbose)
            {
                Console.WriteLine(MaskPassword(command, opts.Password));
            }

            var resOut = RunCommand(opts, command);

            // A null or empty reply is handed to processResult unchanged: the Api form returns it
            // as is, and the console form prints a blank line.
            if (string.IsNullOrEmpty(resOut))
            {
                return processResult(resOut);
            }

            var controllerIds = ParseControllerCount(resOut);
            var controllersInfo = new List<RaidInfo>();
            var controllerIdx = 0;
            foreach (var controllerId in controllerIds)
            {
                var command2 =
                    $"ipmitool  -I lanplus -H {opts.Host} -U {opts.Username} -P {opts.Password} raw 0x32 0xEF 2 0 0 {controllerId}";
                
                if (opts.Verbose)
                {
                    Console.WriteLine(MaskPassword(command2, opts.Password));
                }

                var resOut2 = RunCommand(opts, command2);
                // Incremented before assignment, so Index is 1-based: the first controller gets
                // Index 1, while Options3450A2RAIDPD.ControllerNo picks that same controller with
                // 0.
                controllerIdx++;
                var controllerInfo = ParseControllerInfo(resOut2);
                controllerInfo.Index = controllerIdx;
                controllersInfo.Add(controllerInfo);
            }

            var resJson = JsonConvert.SerializeObject(controllersInfo, Formatting.Indented);

            return processResult(resJson);
        }

        private static T ExecutePhysicalDisks<T>(Options3450A2RAIDPD opts, Func<string, T> processResult)
        {
            var hexUtils = new HexUtils();
            
            var raidCmd =
                $"ipmitool  -I lanplus -H {opts.Host} -U {opts.Username} -P {opts.Password} raw 0x32 0xEF 1 0 0";

            if (opts.Verbose)
            {
                Console.WriteLine(MaskPassword(raidCmd, opts.Password));
            }

            var resOut = RunCommand(opts, raidCmd);
            if (string.IsNullOrEmpty(resOut))
            {
                return processResult(resOut);
            }

            // ControllerNo is a position in this list, not a controller id; a position at or past
            // its end yields an empty JSON array.
            var controllers = ParseControllerCount(resOut);

            if (opts.ControllerNo >= controllers.Count)
            {
                return processResult("[]");
            }

            var controller = controllers[opts.ControllerNo];

            var deviceCountCmd =
                $"ipmitool  -I lanplus -H {opts.Host} -U {opts.Username} -P {opts.Password} raw 0x32 0xEF 3 0 0 {controller}";
            
            var deviceCountOut = RunCommand(opts, deviceCountCmd);
            var deviceIds = ParseDeviceCount(deviceCountOut);


            // Also reached when the reply is too short for the device count it announces, since
            // ParseDeviceCount then returns an empty list.
            if (!deviceIds.Any())
            {
                return processResult("[]");
            }

            var disksInfo = new List<PhysicalDiskInfo>();

            foreach (var deviceId in deviceIds)
            {
                // The controller id is already "0x"-prefixed text, and the 2-byte device id is
                // formatted with the same prefix.
                var serverCmd = $"ipmitool  -I lanplus -H {opts.Host} -U {opts.Username} -P {opts.Password} raw 0x32 0xEF 4 0 0 {controller} {hexUtils.BytesToHexString(deviceId, "0x")}";
                var serverOut = RunCommand(opts, serverCmd);
                disksInfo.Add(ParsePhysicalDiskInfo(serverOut));
            }
            
            // Adding MaxSlot makes the output cover slots 0 through the larger of the highest
            // reported slot and MaxSlot: disks in slots 1 and 4 with MaxSlot 7 give 8 entries.
            var disks = disksInfo.Select(d => d.SlotNumber).ToList();
            disks.Add(opts.MaxSlot);

            var sortedDisks = SortPhysicalDisks(disks.Max(), disksInfo);
            var resJson = JsonConvert.SerializeObject(sortedDisks, Formatting.Indented);

            return processResult(resJson);
        }

        /// <summary>
        /// The empty check matters because string.Replace throws on a null or empty search value;
        /// every occurrence of the password becomes "***".
        /// </summary>
        private static string MaskPassword(string command, string password)
        {
            return string.IsNullOrEmpty(password) ? command : command.Replace(password, "***");
        }


        /// <summary>
        /// Builds diskCount + 1 placeholders that hold only their slot numbers, then puts each disk
        /// at the index of its SlotNumber. Output is therefore ordered by slot, and gaps stay as
        /// placeholders: disks in slots 0 and 2 with diskCount 3 leave entries 1 and 3 empty. If
        /// two disks report the same slot, the later one wins.
        /// </summary>
        private static PhysicalDiskInfo[] SortPhysicalDisks(int diskCount, List<PhysicalDiskInfo> disks)
        {
            var sortedDisks = Enumerable.Range(0, diskCount + 1).Select(i => new PhysicalDiskInfo()
            {
                SlotNumber = (byte)(i)
            }).ToArray();
            
            foreach (var disk in disks)
            {
                sortedDisks[disk.SlotNumber] = disk;
            }
            
            return sortedDisks;
        }

        private static LogicalDiskInfo ParseLogicalDiskInfo(string v)
        {
            var hexUtils = new HexUtils();

            var logDev = hexUtils.HexStringToBytes(v);
            var res = new LogicalDiskInfo()
            {
                DeviceId = BitConverter.ToInt16(hexUtils.ByteSubarray(logDev, 4, 2)),
                DriveName = hexUtils.BytesToAsciiString(hexUtils.ByteSubarray(logDev, 6, 15)).Trim(),
                RaidLevel = logDev[22]
            };

            return res;
        }

        /// <summary>
        /// Decodes a subcommand 4 reply by fixed offsets: device id from bytes 4–5, type 6, state
        /// 7, vendor 8–14 (trimmed), product 16–30, serial 32–50, revision 52–54, slot 56,
        /// interface 59, speed 61, block count 62–69, power state 75, temperature 76, SMART error
        /// 77 and removal state 78. The reply must hold at least 79 bytes.
        /// </summary>
        private static PhysicalDiskInfo ParsePhysicalDiskInfo(string v)
        {
            var hexUtils = new HexUtils();

            var physDev = hexUtils.HexStringToBytes(v);
            var res = new PhysicalDiskInfo()
            {
                DeviceId = BitConverter.ToInt16(hexUtils.ByteSubarray(physDev, 4, 2)),
                DeviceType = physDev[6],
                DeviceState = physDev[7],
                VendorId = hexUtils.BytesToAsciiString(hexUtils.ByteSubarray(physDev, 8, 7)).Trim(),
                ProductId = hexUtils.BytesToAsciiString(hexUtils.ByteSubarray(physDev, 16, 15)),
                SerialNumber = hexUtils.BytesToAsciiString(hexUtils.ByteSubarray(physDev, 32, 19)),
                RevisionNumber = hexUtils.BytesToAsciiString(hexUtils.ByteSubarray(physDev, 52, 3)),
                SlotNumber = physDev[56],
                InterfaceType = physDev[59],
                Speed = physDev[61],
                PowerState = physDev[75],
                Temperature = physDev[76],
                SmartError = physDev[77],
                RemovalState = physDev[78]
            };
            var blockSizeBytes = hexUtils.ByteSubarray(physDev, 70, 4);
            res.BlockSize = BitConverter.ToUInt32(blockSizeBytes);
            res.BlockSize = 512;

            // BitConverter reads the count in the machine's byte order, which is little-endian on
            // common platforms.
            var blockCountBytes = hexUtils.ByteSubarray(physDev, 62, 8);
            var blockCount = BitConverter.ToUInt64(blockCountBytes);
            // With BlockSize as set just above, 1,000,000 blocks give a SizeBytes of 512,000,000.
            res.SizeBytes = (blockCount) * res.BlockSize;

            return res;
        }

        /// <summary>
        /// Byte 4 of the subcommand 3 reply is the device count N, and the 2-byte ids follow from
        /// byte 5. An empty list comes back when the reply is shorter than 5 bytes or than 5 + 2N:
        /// N = 3 needs 11 bytes, with ids at 5–6, 7–8 and 9–10.
        /// </summary>
        private static List<byte[]> ParseDeviceCount(string deviceCountStr)
        {
            var list = new List<byte[]>();
            var hexUtils = new HexUtils();
            var deviceInfo = hexUtils.HexStringToBytes(deviceCountStr);
            
            if (deviceInfo.Length < 5)
                return list;
            
            var deviceCount = deviceInfo[4];
            if (deviceInfo.Length < 5 + deviceCount * 2)
                return list;
                
            for (var deviceIt = 0; deviceIt < deviceCount; deviceIt++)
            {
                var deviceId = hexUtils.ByteSubarray(deviceInfo, 5 + deviceIt * 2, 2);
                list.Add(deviceId);
            }
            
            return list;
        }

        /// <summary>
        /// Decodes a subcommand 2 reply. It holds a 4-byte id, then ASCII fields at fixed offsets
        /// (adapter name at 4, 79 bytes; serial 0x54, firmware 0x74, BIOS 0x94, UEFI 0xB4 and
        /// expander 0xD4, 31 bytes each), then single-byte temperatures at 0x13E and 0x13F.
        /// </summary>
        private static RaidInfo ParseControllerInfo(string str)
        {
            var hexUtils = new HexUtils();

            var controllerInfo = hexUtils.HexStringToBytes(str);

            var res = new RaidInfo()
            {
                ControllerId = BitConverter.ToInt32(hexUtils.ByteSubarray(controllerInfo, 0, 4)),
                AdapterName = hexUtils.BytesToAsciiString(hexUtils.ByteSubarray(controllerInfo, 4, 0x4e + 1)),
                SerialNumber = hexUtils.BytesToAsciiString(hexUtils.ByteSubarray(controllerInfo, 0x54, 31)),
                FirmwareVersion =
                    hexUtils.BytesToAsciiString(hexUtils.ByteSubarray(controllerInfo, 0x74, 31)),
                BiosVersion = hexUtils.BytesToAsciiString(hexUtils.ByteSubarray(controllerInfo, 0x94, 31)),
                UefiVersion = hexUtils.BytesToAsciiString(hexUtils.ByteSubarray(controllerInfo, 0xb4, 31)),
                ExpanderVersion =
                    hexUtils.BytesToAsciiString(hexUtils.ByteSubarray(controllerInfo, 0xd4, 31)),
                RocTemperature = hexUtils.ByteSubarray(controllerInfo, 0x13E, 1)[0],
                ExpanderTemperature = hexUtils.ByteSubarray(controllerInfo, 0x13F, 1)[0],
            };
            // A raw 0xFF becomes null, so the JSON shows null rather than 255.
            if (res.RocTemperature == 0xFF) res.RocTemperature = null;
            if (res.ExpanderTemperature == 0xFF) res.ExpanderTemperature = null;

            return res;
        }

        /// <summary>
        /// Byte 0 is the controller count N, and each id is the next 4 bytes, kept as "0x"-prefixed
        /// hex text for reuse as an argument in later commands.
        /// </summary>
        private static List<string> ParseControllerCount(string commandControllerCount)
        {
            var hexUtils = new HexUtils();
            var list = new List<string>();

            var controllerInfo = hexUtils.HexStringToBytes(commandControllerCount);
            
            // N = 2 needs at least 9 bytes, with ids at 1–4 and 5–8; a shorter reply gives an
            // empty list.
            if (controllerInfo.Length < 1 + 4 * controllerInfo[0]) return new List<string>();

            foreach (var idx in Enumerable.Range(0, controllerInfo[0]))//Read amount of adaptors
            {
                var controllerId = hexUtils.ByteSubarray(controllerInfo, idx * 4 + 1, 4);
                list.Add(hexUtils.BytesToHexString(controllerId, "0x"));
            }

            return list;
        }
    }
}
