/*
 * Reads memory-module details for one slot through ipmitool raw commands and returns them as JSON
 * text. Run prints the text and RunApi returns it; both go through ExecuteRun, whose callback
 * decides what happens to the final string, including error objects carrying an _error key. With
 * no command, RunAll issues ten raw reads (selectors 0x00 to 0x08 and 0x0B), keeps the hex replies
 * in RamHexResult, and RamDPC621AVOutput decodes them into RamResult and serializes it. A named
 * command reads a single field through RunOneCommand, and "utilization" sends a different raw
 * request.
 */
using Vallalin.Common.Ipmi;
using Vallalin.Common.Mellanox;
using Vallalin.Common.Utils;
using torderio.Options;
using Newtonsoft.Json;
using System;
using Vallalin.Common.Extensions;

namespace torderio.RamDPC621AV
{
    /// <summary>
    /// Holds the raw ipmitool reply text for each field, still as hex, before any decoding; RunTest
    /// fills it with fixed strings instead.
    /// </summary>
    public class RamHexResult
    {
        public string id { get; set; }
        public string name { get; set; }
        public string capacity { get; set; }
        public string manufacturer { get; set; }
        public string serialNumber { get; set; }
        public string partNumber { get; set; }
        public string state { get; set; }
        public string operatingSpeed { get; set; }
        public string type { get; set; }
        public string deviceLocator { get; set; }
    }

    /// <summary>
    /// Decoded form of RamHexResult, serialized as-is, so these lowercase property names become the
    /// JSON keys; capacity and operatingSpeed come from BytesToInt and the rest are ASCII text.
    /// </summary>
    public class RamResult
    {
        public string id { get; set; }
        public string name { get; set; }
        public int capacity { get; set; }
        public string manufacturer { get; set; }
        public string serialNumber { get; set; }
        public string partNumber { get; set; }
        public string state { get; set; }
        public int operatingSpeed { get; set; }
        public string type { get; set; }
        public string deviceLocator { get; set; }
    }

    public class RamDPC621AV : CommandBase
    {
        /// <summary>
        /// Console entry point: prints whatever text comes back, error objects included, and always
        /// returns exit code 0.
        /// </summary>
        internal static int Run(OptionsDPC621AVRAM opts)
        {
            return ExecuteRun(
                    opts, 
                    resOut => {
                        Console.WriteLine(resOut);
                        return 0;
                    }
                );
        }

        /// <summary>
        /// Returns the JSON or error text unchanged, for callers that want the string rather than
        /// console output.
        /// </summary>
        public static string RunApi(OptionsDPC621AVRAM opts) {

            return ExecuteRun(
                    opts,
                    resOut => resOut
                );
        }

        /// <summary>
        /// Dispatches on the command, which is lower-cased first, so "SerialNumber" and
        /// "serialnumber" both become selector 0x04 read as text. A null command reads every field,
        /// "?" returns the help list, and anything else unmatched yields an _error object quoting
        /// the command as it was typed. The generic T lets both the printing and returning callers
        /// share this one path.
        /// </summary>
        public static T ExecuteRun<T>(OptionsDPC621AVRAM options, Func<string, T> processResult) {
            if (options.Command == null) {
                return RunAll(options, processResult);
            }
            switch (options.Command.ToLower()) {
                case "?":
                    return processResult.Invoke(
                        "Select command with -C option :\n\n" +
                        "id\nname\ncapacity\nmanufacturer\nserialNumber\npartNumber\nstate\noperatingSpeed\ntype\ndescription\nallowSpeed\ndevicelocator\nutilization");

                case "id":
                    return RunOneCommand<T,string>(options, "0x00", processResult);

                case "name":
                    return RunOneCommand<T, string>(options, "0x01", processResult);

                case "capacity":
                    return RunOneCommand<T, int>(options, "0x02", processResult);

                case "manufacturer":
                    return RunOneCommand<T, string>(options, "0x03", processResult);

                case "serialnumber":
                    return RunOneCommand<T, string>(options, "0x04", processResult);

                case "partnumber":
                    return RunOneCommand<T, string>(options, "0x05", processResult);

                case "state":
                    return RunOneCommand<T, string>(options, "0x06", processResult);

                case "operatingspeed":
                    return RunOneCommand<T, int>(options, "0x07", processResult);

                case "type":
                    return RunOneCommand<T, string>(options, "0x08", processResult);

                case "description":
                    return RunOneCommand<T, string>(options, "0x09", processResult);

                case "allowspeed":
                    return RunOneCommand<T, int>(options, "0x0A", processResult);

                case "devicelocator":
                    return RunOneCommand<T, string>(options, "0x0B", processResult);

                case "utilization":
                    return RunRamUtilization(options, processResult);

                default:
                    return processResult.Invoke("{ \"_error\": \"Unknown command : " + options.Command + "\" }");
            }
        }

        /// <summary>
        /// T1 is whatever the callback returns; T2 only picks the decoding, checked at run time
        /// with typeof: string decodes the whole reply as ASCII, int goes through BytesToInt, and
        /// any other type passes an empty string to the callback. The slot goes into the request as
        /// uppercase hex, so slot 10 becomes 0xA, and lastByte is appended as the field selector.
        /// </summary>
        public static T1 RunOneCommand<T1,T2>(OptionsDPC621AVRAM options, string lastByte, Func<string, T1> processResult )
        {
            // The password sits in the command line itself, so every error path below passes the
            // command through HidePassword before quoting it.
            string cmd = $"ipmitool  -I lanplus -H {options.Host} -U {options.Username} -P {options.Password} raw 0x3A 0xE4 0x02 0x{options.Slot.ToString("X")} {lastByte}";
            string res = RunCommand(options, cmd);
            if (!IpmiRawOutputUtil.IsOutputValid(res))
            {
                return processResult.Invoke( "{ \"_error\": \"Unable to send IPMI RAW command: " + cmd.HidePassword().Replace("\"", "\"\"") + "\" }");
            }

            // Checked after IsOutputValid: a reply that passes that check but carries this
            // session-failure text is reported as an error instead of being parsed as hex.
            if (res.Contains("Error: Unable to establish IPMI v2 / RMCP+ session") ) {
                return processResult.Invoke( "{ \"_error\": \"Unable to establish IPMI v2 / RMCP+ session\" }");
            }

            HexUtils hexUtils = new HexUtils();
            byte[] data = hexUtils.HexStringToBytes(res);
            if (typeof(T2) == typeof(string))
            {
                // The JSON key is options.Command as typed, not the lower-cased form used for
                // dispatch; ByteSubarray from 0 to data.Length takes the whole reply.
                return PrintOneFieldLikeJson(options.Command, hexUtils.BytesToAsciiString(hexUtils.ByteSubarray(data, 0, data.Length)), processResult);
            }
            if (typeof(T2) == typeof(int))
            {
                return PrintOneFieldLikeJson(options.Command, BytesToInt(data), processResult);
            }
            return processResult.Invoke(string.Empty);
        }

        /// <summary>
        /// Uses a fixed request with no slot byte, so the result does not depend on options.Slot,
        /// and the session-failure text is not checked here. Only the second reply byte is used,
        /// scaled from 0 to 255 onto roughly 0 to 100: 0x80 (128) / 2.56 = 50, and 0xFF (255) /
        /// 2.56 = 99.6, which rounds to 100.
        /// </summary>
        public static T RunRamUtilization<T>(OptionsDPC621AVRAM options, Func<string, T> processResult)
        {
            string cmd = $"ipmitool  -I lanplus -H {options.Host} -U {options.Username} -P {options.Password} raw 0x3A 0xF5 0x00 0x00 0x00";
            string res = RunCommand(options, cmd);
            if (!IpmiRawOutputUtil.IsOutputValid(res))
            {
                return processResult.Invoke("{ \"_error\": \"Unable to send IPMI RAW command: " + cmd.HidePassword().Replace("\"", "\"\"") + "\" }");
            }

            HexUtils hexUtils = new HexUtils();
            byte[] data = hexUtils.HexStringToBytes(res);
            int utilization = (int)Math.Round(data[1] / 2.56);
            return PrintOneFieldLikeJson("RamUtilization", utilization, processResult);
        }

        /// <summary>
        /// Reads the field selectors in turn, skipping 0x09 and 0x0A, so the combined result has no
        /// description or allowed-speed values even though single commands can read them.
        /// </summary>
        public static T RunAll<T>(OptionsDPC621AVRAM options, Func<string, T> processResult) {
            RamHexResult ramHexResult = new RamHexResult();

            // The first read is checked on its own, so an unreachable host or failed session stops
            // here before the other nine ipmitool calls run.
            string cmd = $"ipmitool  -I lanplus -H {options.Host} -U {options.Username} -P {options.Password} raw 0x3A 0xE4 0x02 0x{options.Slot.ToString("X")} 0x00";
            ramHexResult.id = RunCommand(options, cmd);
            if (!IpmiRawOutputUtil.IsOutputValid(ramHexResult.id))
            {
                return processResult.Invoke("{ \"_error\": \"Unable to send IPMI RAW command: " + cmd.HidePassword().Replace("\"", "\"\"") + "\" }");
            }

            if (ramHexResult.id.Contains("Error: Unable to establish IPMI v2 / RMCP+ session"))
            {
                return processResult.Invoke("{ \"_error\": \"Unable to establish IPMI v2 / RMCP+ session\" }");
            }

            // From here each read runs unconditionally; validity is checked for all of them
            // together once the last one has finished.
            cmd = $"ipmitool  -I lanplus -H {options.Host} -U {options.Username} -P {options.Password} raw 0x3A 0xE4 0x02 0x{options.Slot.ToString("X")} 0x01";
            ramHexResult.name = RunCommand(options, cmd);

            cmd = $"ipmitool  -I lanplus -H {options.Host} -U {options.Username} -P {options.Password} raw 0x3A 0xE4 0x02 0x{options.Slot.ToString("X")} 0x02";
            ramHexResult.capacity = RunCommand(options, cmd);

            cmd = $"ipmitool  -I lanplus -H {options.Host} -U {options.Username} -P {options.Password} raw 0x3A 0xE4 0x02 0x{options.Slot.ToString("X")} 0x03";
            ramHexResult.manufacturer = RunCommand(options, cmd);

            cmd = $"ipmitool  -I lanplus -H {options.Host} -U {options.Username} -P {options.Password} raw 0x3A 0xE4 0x02 0x{options.Slot.ToString("X")} 0x04";
            ramHexResult.serialNumber = RunCommand(options, cmd);

            cmd = $"ipmitool  -I lanplus -H {options.Host} -U {options.Username} -P {options.Password} raw 0x3A 0xE4 0x02 0x{options.Slot.ToString("X")} 0x05";
            ramHexResult.partNumber = RunCommand(options, cmd);

            cmd = $"ipmitool  -I lanplus -H {options.Host} -U {options.Username} -P {options.Password} raw 0x3A 0xE4 0x02 0x{options.Slot.ToString("X")} 0x06";
            ramHexResult.state = RunCommand(options, cmd);

            cmd = $"ipmitool  -I lanplus -H {options.Host} -U {options.Username} -P {options.Password} raw 0x3A 0xE4 0x02 0x{options.Slot.ToString("X")} 0x07";
            ramHexResult.operatingSpeed = RunCommand(options, cmd);

            cmd = $"ipmitool  -I lanplus -H {options.Host} -U {options.Username} -P {options.Password} raw 0x3A 0xE4 0x02 0x{options.Slot.ToString("X")} 0x08";
            ramHexResult.type = RunCommand(options, cmd);

            cmd = $"ipmitool  -I lanplus -H {options.Host} -U {options.Username} -P {options.Password} raw 0x3A 0xE4 0x02 0x{options.Slot.ToString("X")} 0x0B";
            ramHexResult.deviceLocator = RunCommand(options, cmd);


            // By this point cmd holds the last command built (selector 0x0B), so the error text
            // quotes that command whichever reply was invalid.
            if (!IpmiRawOutputUtil.IsOutputValid(ramHexResult.id) ||
            !IpmiRawOutputUtil.IsOutputValid(ramHexResult.name) ||
            !IpmiRawOutputUtil.IsOutputValid(ramHexResult.manufacturer) ||
            !IpmiRawOutputUtil.IsOutputValid(ramHexResult.capacity) ||
            !IpmiRawOutputUtil.IsOutputValid(ramHexResult.manufacturer) ||
            !IpmiRawOutputUtil.IsOutputValid(ramHexResult.serialNumber) ||
            !IpmiRawOutputUtil.IsOutputValid(ramHexResult.partNumber) ||
            !IpmiRawOutputUtil.IsOutputValid(ramHexResult.state) ||
            !IpmiRawOutputUtil.IsOutputValid(ramHexResult.operatingSpeed) ||
            !IpmiRawOutputUtil.IsOutputValid(ramHexResult.type) ||
            !IpmiRawOutputUtil.IsOutputValid(ramHexResult.deviceLocator))
            {
                return processResult.Invoke("{ \"_error\": \"Unable to send IPMI RAW command: " + cmd.HidePassword().Replace("\"", "\"\"") + "\" }");
            }

            // RamDPC621AVOutput repeats the same validity checks, which have already passed on
            // this path; cmd is passed in only for use in an error message.
            string res = RamDPC621AVOutput(ramHexResult, cmd);
            return processResult.Invoke(res);
        }

        /// <summary>
        /// Runs the decoding and JSON output on fixed hex strings with no device or ipmitool call,
        /// printing the result and returning 0; "test" stands in for the command text in any error
        /// message.
        /// </summary>
        public static int RunTest(OptionsDPC621AVRAMTEST options) {
            RamHexResult ramHexResult = new RamHexResult {
                id = "44 65 76 54 79 70 65 32 5f 44 49 4d 4d 36 00",
                name = "44 44 52 34 5f 44 31 00",
                capacity = "30 00",
                manufacturer = "4e 4f 20 44 49 4d 4d 00",
                serialNumber = "4e 4f 20 44 49 4d 4d 00",
                partNumber = "4e 4f 20 44 49 4d 4d 00",
                state = "41 62 73 65 6e 74 00",
                operatingSpeed = "30 00",
                type = "44 44 52 34 00",
                deviceLocator = "43 50 55 31 5f 44 49 4d 4d 5f 45 31 00"
            };

            string result = RamDPC621AVOutput(ramHexResult, "test");
            Console.WriteLine(result);
            return 0;
        }

        /// <summary>
        /// Returns an error object if any field's reply fails IsOutputValid, without calling
        /// HidePassword on cmd. Otherwise each hex string is turned into bytes: text fields are
        /// decoded as ASCII over the whole array, while capacity and operatingSpeed go through
        /// BytesToInt. The result is returned as indented JSON rather than passed to a callback.
        /// </summary>
        public static string RamDPC621AVOutput(RamHexResult hexResults, string cmd)
        {
            if (!IpmiRawOutputUtil.IsOutputValid(hexResults.id) ||
            !IpmiRawOutputUtil.IsOutputValid(hexResults.name) ||
            !IpmiRawOutputUtil.IsOutputValid(hexResults.manufacturer) ||
            !IpmiRawOutputUtil.IsOutputValid(hexResults.capacity) ||
            !IpmiRawOutputUtil.IsOutputValid(hexResults.manufacturer) ||
            !IpmiRawOutputUtil.IsOutputValid(hexResults.serialNumber) ||
            !IpmiRawOutputUtil.IsOutputValid(hexResults.partNumber) ||
            !IpmiRawOutputUtil.IsOutputValid(hexResults.state) ||
            !IpmiRawOutputUtil.IsOutputValid(hexResults.operatingSpeed) ||
            !IpmiRawOutputUtil.IsOutputValid(hexResults.type) ||
            !IpmiRawOutputUtil.IsOutputValid(hexResults.deviceLocator))
            {
                return "{ \"_error\": \"Unable to send IPMI RAW command: " + cmd.Replace("\"", "\"\"") + "\" }";
            }

            HexUtils hexUtils = new HexUtils();
            RamResult ramResult = new RamResult();

            byte[] data = hexUtils.HexStringToBytes(hexResults.id);
            ramResult.id = hexUtils.BytesToAsciiString(hexUtils.ByteSubarray(data, 0, data.Length));

            data = hexUtils.HexStringToBytes(hexResults.name);
            ramResult.name = hexUtils.BytesToAsciiString(hexUtils.ByteSubarray(data, 0, data.Length));

            data = hexUtils.HexStringToBytes(hexResults.capacity);
            ramResult.capacity = BytesToInt(data);

            data = hexUtils.HexStringToBytes(hexResults.manufacturer);
            ramResult.manufacturer = hexUtils.BytesToAsciiString(hexUtils.ByteSubarray(data, 0, data.Length));

            data = hexUtils.HexStringToBytes(hexResults.serialNumber);
            ramResult.serialNumber = hexUtils.BytesToAsciiString(hexUtils.ByteSubarray(data, 0, data.Length));

            data = hexUtils.HexStringToBytes(hexResults.partNumber);
            ramResult.partNumber = hexUtils.BytesToAsciiString(hexUtils.ByteSubarray(data, 0, data.Length));

            data = hexUtils.HexStringToBytes(hexResults.state);
            ramResult.state = hexUtils.BytesToAsciiString(hexUtils.ByteSubarray(data, 0, data.Length));

            data = hexUtils.HexStringToBytes(hexResults.operatingSpeed);
            ramResult.operatingSpeed = BytesToInt(data);

            data = hexUtils.HexStringToBytes(hexResults.type);
            ramResult.type = hexUtils.BytesToAsciiString(hexUtils.ByteSubarray(data, 0, data.Length));

            data = hexUtils.HexStringToBytes(hexResults.deviceLocator);
            ramResult.deviceLocator = hexUtils.BytesToAsciiString(hexUtils.ByteSubarray(data, 0, data.Length));

            string jsonOut = JsonConvert.SerializeObject(ramResult, Formatting.Indented);
            return jsonOut;
        }
    }
}
