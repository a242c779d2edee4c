/*
 * Answers information commands for one server over IPMI: BIOS version, CPU utilization for a slot,
 * RAID controllers, their drives, or controllers and drives together. Run picks the handler from
 * the lower-cased -C text, and every handler passes its JSON or error text to the caller's
 * callback. Controller and drive data come from a chain of raw 0x32 0xef requests: subfunction
 * 0x01 lists controller ids, 0x02 describes a controller, 0x03 lists drive ids on a controller and
 * 0x04 describes a drive. Each id is carried forward as ready-made " 0x.." text. With TestMode
 * set, fixed embedded replies are parsed and no command runs.
 */
using System;
using System.Collections.Generic;
using Newtonsoft.Json;


using Vallalin.Common.Ipmi;
using Vallalin.Common.Utils;
using torderio.Options;
using Vallalin.Common.Extensions;

namespace torderio.Models
{
    public class RaltevexStorm3450u2 : CommandBase
    {
        /// <summary>
        /// Matching ignores case, so "DiskInfo" and "diskinfo" both work. "?" returns the command
        /// list as plain text rather than JSON, and any other text yields an error object that
        /// echoes the command as typed.
        /// </summary>
        public static T Run<T>(OptionsINFO options, Func<string, T> processResult)
        {
            switch (options.Command.ToLower())
            {
                case "?":
                    {
                        return processResult.Invoke("Select command with -C option :\n" +
                            "\tBiosInfo - get bios version,\n" +
                                        "\tCpuUtilization - get cpu utilisation by SLOT,\n" +
                                        "\tRaidInfo - get all raid controllers,\n" +
                                        "\tDiskInfo - get all discs info,\n" +
                                        "\tRaidAndDisk - get all controllers and discs info");
                    }
                case "biosinfo":
                    {
                        return RunBIOS(options, processResult);
                    }
                case "cpuutilization":
                    {
                        return RunCPU(options, processResult);
                    }
                case "raidinfo":
                    {
                        return RunRaid(options, processResult);
                    }
                case "diskinfo":
                    {
                        return RunDisk(options, processResult);
                    }
                case "raidanddisk":
                    {
                        return RunRaidAndDisk(options, processResult);
                    }
            }
            return processResult.Invoke("{ \"_error\": \"Unknown command : " + options.Command + "\" }");
        }


        /// <summary>
        /// Sends raw 0x3a 0xf5 0x00 with Slot as two uppercase hex digits, so slot 3 becomes 0x03
        /// and slot 26 becomes 0x1A.
        /// </summary>
        public static T RunCPU<T>(OptionsINFO options, Func<string, T> processResult)
        {
            if (options.TestMode) return RunCPUTest(options, processResult);

            string cmd = $"ipmitool -I lanplus -H {options.Host} -U {options.Username} -P {options.Password} raw 0x3a 0xf5 0x00 0x{options.Slot:X2}";
            string test = RunCommand(options, cmd);
            
            // The command text kept for error reporting goes through HidePassword before it can
            // appear in the output.
            string textResponse = ProcessCPUOutput(test, cmd.HidePassword());

            return processResult.Invoke(textResponse);
        }

        /// <summary>
        /// Parses a fixed embedded reply through ProcessCPUOutput with "test" as the command text.
        /// </summary>
        public static T RunCPUTest<T>(OptionsINFO options, Func<string, T> processResult)
        {
            string test = "05 00";

            string textResponse = ProcessCPUOutput(test, "test");

            return processResult.Invoke(textResponse);
        }

        /// <summary>
        /// The first reply byte is read on a 0 to 255 scale and turned into a rounded percentage:
        /// 128 gives 50 and 255 gives 99.6, rounded to 100. 32 gives 12.5, which Math.Round's
        /// default round-half-to-even rule makes 12.
        /// </summary>
        public static string ProcessCPUOutput(string text, string cmd)
        {
            if (IpmiRawOutputUtil.IsOutputValid(text)==false)
            {
                return "{ \"_error\": \"Unable to send IPMI RAW command: " + cmd.Replace("\"", "\"\"") + "\" }";
            }

            HexUtils hu = new HexUtils();

            byte[] data = hu.HexStringToBytes(text);

            CpuUtilizationResult cpuUtilizationResult = new() {
                CpuUtilization = (int)Math.Round(data[0] / 2.56)
            };

            return JsonConvert.SerializeObject(cpuUtilizationResult, Formatting.Indented);
        }
        
        /// <summary>
        /// The BIOS query is raw 0x3a 0xa5 with no arguments.
        /// </summary>
        public static T RunBIOS<T>(OptionsINFO options, Func<string, T> processResult)
        {
            if (options.TestMode) return RunBIOSTest(processResult);

            string cmd = $"ipmitool  -I lanplus -H {options.Host} -U {options.Username} -P {options.Password} raw 0x3a 0xa5";
            string test = RunCommand(options, cmd);
            
            string textResponse = ProcessBiosOutput(test, cmd.HidePassword());

            return processResult.Invoke(textResponse);
        }

        /// <summary>
        /// Parses a fixed embedded reply through ProcessBiosOutput with "test" as the command text.
        /// </summary>
        public static T RunBIOSTest<T>(Func<string, T> processResult)
        {
            string test = "01 08 01 02 08 ff 04 00 01 00 04 00 00 01 02 00\n" +
                        "                        00 65 00 06";

            string textResponse = ProcessBiosOutput(test, "test");

            return processResult.Invoke(textResponse);
        }

        /// <summary>
        /// Only bytes 2, 3 and 4 of a valid reply are used.
        /// </summary>
        public static string ProcessBiosOutput(string text, string cmd)
        {
            if (IpmiRawOutputUtil.IsOutputValid(text) == false)
            {
                return "{ \"_error\": \"Unable to send IPMI RAW command: " + cmd.Replace("\"", "\"\"") + "\" }";
            }

            HexUtils hu = new HexUtils();

            byte[] data = hu.HexStringToBytes(text);

            // Byte 2 picks the version prefix: 1 gives L, 2 gives P and any other value gives ?.
            char biosFlag = data[2] switch
            {
                1 => 'L',
                2 => 'P',
                _ => '?'
            };

            byte bios_major = data[3];
            byte bios_minor = data[4];

            // Byte 4 is split into high and low nibbles, each printed in decimal, so bytes 2, 5,
            // 0x13 give "P5.13". A nibble above 9 prints as two digits, so 0x1A gives "P5.110".
            byte bios_minor1 = (byte)((bios_minor >> 4) & 0x0f);
            byte bios_minor2 = (byte)(bios_minor & 0x0f);

            BiosInfoResult biosInfoResult = new() {
                BiosVersion = $"{biosFlag}{bios_major}.{bios_minor1}{bios_minor2}"
            };

            return JsonConvert.SerializeObject(biosInfoResult, Formatting.Indented);
        }

        /// <summary>
        /// Drives are fetched before controllers, so the controller list is requested once inside
        /// GetDisk and again in GetRaid. Any exception aborts both and becomes one error object:
        /// TorderioException messages get a parse prefix, and other exceptions give only their
        /// message, with double quotes doubled.
        /// </summary>
        public static T RunRaidAndDisk<T>(OptionsINFO options, Func<string, T> processResult)
        {
            try
            {
                List<DiskInfo> disks = GetDisk(options);
                List<RaidInfo> raids = GetRaid(options);

                // Serializes as an object with a raids array and a disks array.
                var res = new
                {
                    raids,
                    disks
                };

                string textResponse = JsonConvert.SerializeObject(res, Formatting.Indented);

                return processResult.Invoke(textResponse);
            }

            catch (TorderioException ex)
            {
                return processResult.Invoke(
                    "{ \"_error\": \"Unable to parse IPMI RAW command: " + ex.Message.Replace("\"", "\"\"") + "\" }");
            }
            catch (Exception ex)
            {
                return processResult.Invoke("{ \"_error\": \"" + ex.Message.Replace("\"", "\"\"") + "\" }");
            }
        }

        /// <summary>
        /// Walks every controller id and then every drive id on it, sending one detail query per
        /// drive. The list keeps that nesting order and is empty when no controllers are reported.
        /// </summary>
        public static List<DiskInfo> GetDisk(OptionsINFO options)
        {
            List<DiskInfo> responseData = new();

            var raidIdList = GetRaidList(options);

            foreach (var raidId in raidIdList)
            {
                var diskIdList = GetDiskList(raidId, options);

                foreach (var diskId in diskIdList)
                {
                    var diskInfo = GetDiskInfo(raidId, diskId, options);
                    responseData.Add(diskInfo);
                }
            }

            return responseData;
        }

        /// <summary>
        /// Same handling as RunRaidAndDisk, except that a TorderioException is labelled as a send
        /// failure.
        /// </summary>
        public static T RunDisk<T>(OptionsINFO options, Func<string, T> processResult)
        {
            try
            {
                List<DiskInfo> responseData = GetDisk(options);

                string textResponse = JsonConvert.SerializeObject(responseData, Formatting.Indented);

                return processResult.Invoke(textResponse);
            }

            catch (TorderioException ex)
            {
                return processResult.Invoke(
                    "{ \"_error\": \"Unable to send IPMI RAW command: " + ex.Message.Replace("\"", "\"\"") + "\" }");
            }
            catch (Exception ex)
            {
                return processResult.Invoke("{ \"_error\": \"" + ex.Message.Replace("\"", "\"\"") + "\" }");
            }
        }

        /// <summary>
        /// Sends one GetRaidControllerInfo query per id, keeping list order.
        /// </summary>
        public static List<RaidInfo> GetRaid(OptionsINFO options)
        {
            var raidIdList = GetRaidList(options);
            List<RaidInfo> responseData = new List<RaidInfo>();
            
            foreach(var raidId in raidIdList)
            {
                RaidInfo raidControllerInfo = GetRaidControllerInfo(raidId, options);
                responseData.Add(raidControllerInfo);
            }

            return responseData;
        }

        /// <summary>
        /// Serializes the controller list as a JSON array; errors are handled as in RunDisk.
        /// </summary>
        public static T RunRaid<T>(OptionsINFO options, Func<string, T> processResult)
        {
            try
            {
                List<RaidInfo> responseData = GetRaid(options);

                string textResponse = JsonConvert.SerializeObject(responseData, Formatting.Indented);

                return processResult.Invoke(textResponse);
            }
            catch (TorderioException ex)
            {
                return processResult.Invoke(
                    "{ \"_error\": \"Unable to send IPMI RAW command: " + ex.Message.Replace("\"", "\"\"") + "\" }");
            }
            catch (Exception ex)
            {
                return processResult.Invoke("{ \"_error\": \"" + ex.Message.Replace("\"", "\"\"") + "\" }");
            }
        }

        /// <summary>
        /// Appends the controller id text and the drive id text to subfunction 0x04. Both already
        /// begin with a space, so no separator is added.
        /// </summary>
        public static DiskInfo GetDiskInfo(RaidId raidId, DiskId diskId, OptionsINFO options)
        {
            string request = "0x32 0xef 0x04 0x00 0x00 " + raidId.IpmiHexId + " " + diskId.IpmiHexId;

            byte[] reply;
            if (options.TestMode)

                reply = HexUtils.HexStringToBytesStatic(" 01 01 00 00 0c 00 00 06 48 47 53 54 20 20 20 20\n" +
                                                        "                     48 55 43 31 30 31 38 36 30 43 53 53 32 30 34 20\n" +
                                                        "                     20 20 20 20 20 20 20 20 30 42 48 48 00 00 00 00\n" +
                                                        "                     00 00 00 00 00 00 00 00 00 00 00 00 00 00 00 00\n" +
                                                        "                     00 00 00 00 00 00 00 00 00 00 00 00 00 00 00 00\n" +
                                                        "                     43 44 42 30 05 01 00 02 00 04 b0 2f dd 45 00 00\n" +
                                                        "                     00 00 00 02 00 00 04 00 1f 02 02 00 00 00 00 02\n" +
                                                        "                     20 00 00 00 00 00 00 00 00 00 00 00 00 00 00 00\n" +
                                                        "                     00 00 00 00 00 00 00 00 00 00 00 00 00 00 00 00\n" +
                                                        "                     00 00 00 00 00 00 00 00 00 00 00 00 00 00 00 00\n" +
                                                        "                     00 00 00 00 00 00 00 00 00 00 00 00 00 00 00 00\n" +
                                                        "                     00 00 00 00 00 00 00 00 00 00 00 00 00 00 00 00\n" +
                                                        "                     00 00 00 00 00 00 00 00 00 00 00 00 00 00 00 00\n" +
                                                        "                     00 00 00 00");

            else reply = RunIpmitool(request, options);

            // Volume multiplies a 64-bit value at 0x5A by a 32-bit value at 0x62. That is ulong
            // arithmetic, which wraps instead of throwing in C#'s default unchecked context.
            var volume_lo = HexUtils.BytesToUInt64(reply, 0x5A);
            var volume_hi = HexUtils.BytesToUInt32(reply, 0x62);
            // Slot comes from byte 84, which is 0x54. If the reply is too short for this or for
            // the temperature byte at 0x68, indexing throws, and RunDisk or RunRaidAndDisk turns
            // that into an error object.
            var slot_number = reply[84];

            var disk = new DiskInfo()
            {
                Model = HexUtils.GetStringFromBytes(reply, 0x10, 16),
                RevisionNumber = HexUtils.GetStringFromBytes(reply, 0x50, 4),
                SerialNumber = HexUtils.GetStringFromBytes(reply, 0x20, 48),
                Status = reply[0x7],
                Temperature = reply[0x68],
                Volume = volume_lo * volume_hi,
                Slot = slot_number
            };

            return disk;
        }

        /// <summary>
        /// Subfunction 0x02 with the controller id. The fields are then read at fixed offsets
        /// reaching past byte 0x14E.
        /// </summary>
        public static RaidInfo GetRaidControllerInfo(RaidId raidId, OptionsINFO options)
        {
            string request = "0x32 0xef 0x02 0x00 0x00 " + raidId.IpmiHexId;

            byte[] reply;
            if (options.TestMode)
                reply = HexUtils.HexStringToBytesStatic(" 01 01 00 00 41 56 41 47 4f 20 4d 65 67 61 52 41\n" +
                                                        "                     49 44 20 53 41 53 20 39 33 36 31 2d 38 69 00 00\n" +
                                                        "                     00 00 00 00 00 00 00 00 00 00 00 00 00 00 00 00\n" +
                                                        "                     00 00 00 00 00 00 00 00 00 00 00 00 00 00 00 00\n" +
                                                        "                     00 00 00 00 00 00 00 00 00 00 00 00 00 00 00 00\n" +
                                                        "                     00 00 00 00 53 4b 42 31 30 38 33 30 31 35 00 00\n" +
                                                        "                     00 00 00 00 00 00 00 00 00 00 00 00 00 00 00 00\n" +
                                                        "                     00 00 00 00 3e 44 00 00 9d f4 f9 28 a0 03 3c 00\n" +
                                                        "                     00 02 00 00 32 34 2e 32 31 2e 30 2d 30 30 39 31\n" +
                                                        "                     00 00 00 00 00 00 00 00 00 00 00 00 00 00 00 00\n" +
                                                        "                     00 00 00 00 36 2e 33 36 2e 30 30 2e 33 5f 34 2e\n" +
                                                        "                     31 39 2e 30 38 2e 30 30 5f 30 78 30 36 31 38 30\n" +
                                                        "                     32 30 33 00 4e 2f 41 00 00 00 00 00 00 00 00 00\n" +
                                                        "                     00 00 00 00 00 00 00 00 00 00 00 00 00 00 00 00\n" +
                                                        "                     00 00 00 00 4e 2f 41 00 00 00 00 00 00 00 00 00\n" +
                                                        "                     00 00 00 00 00 00 00 00 00 00 00 00 00 00 00 00\n" +
                                                        "                     00 00 00 00 33 2e 31 37 30 35 2e 30 30 2d 30 30\n" +
                                                        "                     31 38 00 00 00 00 00 00 00 00 00 00 00 00 00 00\n" +
                                                        "                     00 00 00 00 4e 2f 41 00 00 00 00 00 00 00 00 00\n" +
                                                        "                     00 00 00 00 00 00 00 00 00 00 00 00 00 00 00 00\n" +
                                                        "                     00 00 00 00 00 10 5d 00 00 10 61 93 00 04 49 ff\n" +
                                                        "                     00 2f 03 00 01 00 00 00 00 00 00 00 00 00 00 00\n" +
                                                        "                     00 00 00 00 00 00 00 00 00 00 00 00 00 00 00 00\n" +
                                                        "                     00 00 00 00 00 00 00 00 00 00 00 00 00 00 00 00\n" +
                                                        "                     00 00 00 00 00 00 00 00 00 00 00 00 00 00 00 00\n" +
                                                        "                     00 00");
            else
                reply = RunIpmitool(request, options);




            // ROC_Temperature reports 0 when byte 0x14E is 0xff and otherwise the byte value
            // itself, so 0x3C gives 60.
            RaidInfo raid = new RaidInfo()
            {
                AdapterName = HexUtils.GetStringFromBytes(reply, 0x04, 80),
                SerialNumber = HexUtils.GetStringFromBytes(reply, 0x54, 32),
                BiosVersion = HexUtils.GetStringFromBytes(reply, 0xa4, 32),
                PackageVersion = HexUtils.GetStringFromBytes(reply, 0x144, 95),
                ROC_Temperature = reply[0x14e] == 0xff ? 0 : Convert.ToUInt16(reply[0x14e])
            };

            return raid;
        }

        /// <summary>
        /// Byte 4 of the reply is the drive count, and two id bytes per drive follow from byte 5,
        /// so 2 drives need exactly 9 bytes. Any other length throws TorderioException with the
        /// reply in hex.
        /// </summary>
        public static List<DiskId> GetDiskList(RaidId raidId, OptionsINFO options)
        {
            List<DiskId> disks = new List<DiskId>();

            // No space is needed before the id because IpmiHexId already starts with one.
            string request = "0x32 0xef 0x03 0x00 0x00" + raidId.IpmiHexId;

            byte[] reply;
            if (options.TestMode)
                reply = HexUtils.HexStringToBytesStatic(" 01 01 00 00 02 0c 00 0d 00");
            else
                reply = RunIpmitool(request, options);

            // A null reply gives an empty list rather than an error.
            if (reply == null)
                return disks;

            byte diskCount = reply[4];

            if (reply.Length != (diskCount * 2 + 5))
                throw new TorderioException("Bad response size for GetDiskList command " + HexUtils.BytesToHexStringStatic(reply, "0x"));

            var replySpan = new ReadOnlySpan<byte>(reply);
            // Each two-byte step from offset 5 becomes one DiskId. The length check above ensures
            // every slice fits.
            for (int i = 5; i < reply.Length; i += 2)
            {
                var raidIdBytes = replySpan.Slice(i, 2);
                DiskId id = new DiskId(raidIdBytes);
                disks.Add(id);
            }

            return disks;
        }

        /// <summary>
        /// Byte 0 of the reply is the controller count, and four id bytes per controller follow.
        /// One controller therefore needs 5 bytes and zero controllers a single byte; other lengths
        /// throw TorderioException.
        /// </summary>
        public static List<RaidId> GetRaidList(OptionsINFO options)
        {
            List<RaidId> raids = new List<RaidId>();

            byte[] reply;
            if (options.TestMode)
                reply = HexUtils.HexStringToBytesStatic("01 01 01 00 00");
            else
                reply = RunIpmitool("0x32 0xef 0x01 0x00 0x00", options);

            if (reply == null)
                return raids;

            byte raidCount = reply[0];

            if (reply.Length != (raidCount * 4 + 1))
                throw new TorderioException("Bad response size for GetRaidList command " + HexUtils.BytesToHexStringStatic(reply, "0x"));

            var replySpan = new ReadOnlySpan<byte>(reply);

            // Slices four bytes at offsets 1, 5, 9 and so on, one RaidId each.
            for (int i = 1; i < reply.Length; i += 4)
            {
                var raidIdBytes = replySpan.Slice(i, 4);
                RaidId id = new RaidId(raidIdBytes);
                raids.Add(id);
            }

            return raids;
        }

        /// <summary>
        /// Stores the id as the text ipmitool takes: each byte becomes " 0x" plus two uppercase hex
        /// digits, so bytes 0x12 0x03 become " 0x12 0x03".
        /// </summary>
        public class DiskId
        {
            public readonly string IpmiHexId;

            public DiskId(ReadOnlySpan<byte> id)
            {
                IpmiHexId = string.Concat(Array.ConvertAll(id.ToArray(), x => " 0x" + x.ToString("X2")));
            }
        }

        /// <summary>
        /// Same text form as DiskId but built from four bytes, so it adds four " 0x.." items to a
        /// request.
        /// </summary>
        public class RaidId
        {
            public readonly string IpmiHexId;
            public RaidId(ReadOnlySpan<byte> id)
            {
                IpmiHexId = string.Concat(Array.ConvertAll(id.ToArray(), x => " 0x" + x.ToString("X2")));
            }
        }

        /// <summary>
        /// If the output fails IpmiRawOutputUtil's check, throws TorderioException naming the
        /// command after HidePassword; the Run handlers catch it. Otherwise the hex text is
        /// converted to bytes.
        /// </summary>
        public static byte[] RunIpmitool(string request, OptionsINFO options)
        {
            string cmd = $"ipmitool -I lanplus -H {options.Host} -U {options.Username} -P {options.Password} raw {request}";

            string rawOutput = RunCommand(options, cmd);

            if (IpmiRawOutputUtil.IsOutputValid(rawOutput) == false)
            {
                throw new TorderioException("Unable to send IPMI RAW command: " + cmd.HidePassword());
            }

            byte[] reply = HexUtils.HexStringToBytesStatic(rawOutput);
            return reply;
        }

        /// <summary>
        /// Returns the first reply byte unscaled in a CpuUtilizationResult, without the 2.56
        /// division ProcessCPUOutput applies. Invalid output gives the same error object as the
        /// other Process methods.
        /// </summary>
        public static string ProcessRaidListOutputInternal(string text, string cmd)
        {
            if (IpmiRawOutputUtil.IsOutputValid(text) == false)
            {
                return "{ \"_error\": \"Unable to send IPMI RAW command: " + cmd.Replace("\"", "\"\"") + "\" }";
            }

            HexUtils hu = new HexUtils();

            byte[] data = hu.HexStringToBytes(text);

            CpuUtilizationResult cpuUtilizationResult = new() {
                CpuUtilization = data[0]
            };

            return JsonConvert.SerializeObject(cpuUtilizationResult, Formatting.Indented);
        }
    }
}
