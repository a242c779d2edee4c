/*
 * Collects CPU properties from a BMC through ipmitool raw 0x3A 0xE4 requests, one per field
 * selector 0x00 to 0x0A for a given slot, and CPU utilization through 0x3A 0xF5, returning the
 * results as indented JSON. ExecuteRun picks the path from options.Command: no command fetches
 * every field through RunAll, a field name fetches one through RunOneCommand, and "utilization"
 * goes to RunCpuUtilization. RunAll stores the raw hex replies in CpuHexResult, and
 * CpuDPC621AVOutput decodes them into the typed CpuResult. Run and RunApi share all of this
 * through the processResult callback, which also receives each "_error" JSON string, so failures
 * are returned rather than thrown.
 */
using System;
using Vallalin.Common.Utils;
using Vallalin.Common.Ipmi;
using torderio.Options;
using torderio.Models;
using Newtonsoft.Json;
using Vallalin.Common.Extensions;

namespace torderio.CpuDPC621AV
{
    /// <summary>
    /// Holds the raw hex text of each reply before decoding, one property per selector 0x00–0x0A;
    /// all eleven are strings even where CpuResult needs a number.
    /// </summary>
    public class CpuHexResult
    {
        public string id { get; set; }

        public string name { get; set; }

        public string manufacturer { get; set; }

        public string maxSpeed { get; set; }

        public string model { get; set; }

        public string architecture { get; set; }

        public string type { get; set; }

        public string socket { get; set; }

        public string effectiveFamily { get; set; }

        public string totalCores { get; set; }

        public string states { get; set; }
    }

    /// <summary>
    /// Decoded form serialised as the JSON output; maxSpeed and totalCores are produced by
    /// BytesToInt and the rest as ASCII text.
    /// </summary>
    public class CpuResult
    {
        public string id { get; set; }

        public string name { get; set; }

        public string manufacturer { get; set; }

        public int maxSpeed { get; set; }

        public string model { get; set; }

        public string architecture { get; set; }

        public string type { get; set; }

        public string socket { get; set; }

        public string effectiveFamily { get; set; }

        public int totalCores { get; set; }

        public string states { get; set; }
    }

    public class CpuDPC621AV : CommandBase
    {
        /// <summary>
        /// Console entry that prints whatever string the chosen path yields, including error JSON
        /// and help text, and returns 0 for errors as well.
        /// </summary>
        public static int Run(OptionsDPC621AVCPU options)
        {
            return ExecuteRun(options, result => // result is string
            {
                Console.WriteLine(result);
                return 0; // Return type T
            });
        }

        /// <summary>
        /// Returns the same JSON, error or help string that Run prints.
        /// </summary>
        public static string RunApi(OptionsDPC621AVCPU options)
        {
            return ExecuteRun(options, result => result); // Identity function for string
        }


        /// <summary>
        /// A null Command means the full report; any other value is compared after ToLower, so
        /// "maxSpeed" and "MAXSPEED" both select selector 0x03.
        /// </summary>
        private static T ExecuteRun<T>(OptionsDPC621AVCPU options, Func<string, T> processResult)
        {
            if (options.Command == null)
            {
                return RunAll(options, processResult);
            }
            else
            {
                switch (options.Command.ToLower())
                {
                    case "?":
                        return processResult(
                            "Select command with -C option :\n\nid\nname\nmanufacturer\nmaxSpeed\nmodel\narchitecture\ntype\nsocket\neffectiveFamily\ntotalCores\nstates\nutilization");

                    case "id":
                        return RunOneCommand<T, string>(options, "0x00", processResult);

                    case "name":
                        return RunOneCommand<T, string>(options, "0x01", processResult);

                    case "manufacturer":
                        return RunOneCommand<T, string>(options, "0x02", processResult);

                    // The second type argument only picks the decoding: int fields go through
                    // BytesToInt and string fields through ASCII conversion.
                    case "maxspeed":
                        return RunOneCommand<T, int>(options, "0x03", processResult);

                    case "model":
                        return RunOneCommand<T, string>(options, "0x04", processResult);

                    case "architecture":
                        return RunOneCommand<T, string>(options, "0x05", processResult);

                    case "type":
                        return RunOneCommand<T, string>(options, "0x06", processResult);

                    case "socket":
                        return RunOneCommand<T, string>(options, "0x07", processResult);

                    case "effectivefamily":
                        return RunOneCommand<T, string>(options, "0x08", processResult);

                    case "totalcores":
                        return RunOneCommand<T, int>(options, "0x09", processResult);

                    case "states":
                        return RunOneCommand<T, string>(options, "0x0A", processResult);

                    // Utilization uses its own request and does not involve the slot.
                    case "utilization":
                        return RunCpuUtilization(options, processResult);
                    default:
                        // An unmatched name is echoed into the error JSON as given, before
                        // lower-casing.
                        return processResult("{ \"_error\": \"Unknown command : " + options.Command + "\" }");
                }
            }
        }


        public static T RunAll<T>(OptionsDPC621AVCPU options, Func<string, T> processResult)
        {
            CpuHexResult hexRes = new CpuHexResult();

            // The id query runs alone first, so an unreachable BMC or a bad reply stops the report
            // after one call rather than eleven.
            string cmd = $"ipmitool  -I lanplus -H {options.Host} -U {options.Username} -P {options.Password} raw 0x3A 0xE4 0x00 0x{options.Slot:X} 0x00";
            hexRes.id = RunCommand(options, cmd);
            if (!IpmiRawOutputUtil.IsOutputValid(hexRes.id))
            {
                return processResult("{ \"_error\": \"Unable to send IPMI RAW command: " + cmd.HidePassword().Replace("\"", "\"\"") + "\" }");
            }
            else
            {
                // This is checked only after IsOutputValid has accepted the id reply, and this
                // session failure gets its own fixed error text.
                if (hexRes.id.Contains("Error: Unable to establish IPMI v2 / RMCP+ session"))
                {
                    return processResult("{ \"_error\": \"Unable to establish IPMI v2 / RMCP+ session\" }");
                }
            }

            // The remaining ten selectors are queried one after another with no check between
            // them, and cmd is reassigned each time.
            cmd = $"ipmitool  -I lanplus -H {options.Host} -U {options.Username} -P {options.Password} raw 0x3A 0xE4 0x00 0x{options.Slot:X} 0x01";
            hexRes.name = RunCommand(options, cmd);
            cmd = $"ipmitool  -I lanplus -H {options.Host} -U {options.Username} -P {options.Password} raw 0x3A 0xE4 0x00 0x{options.Slot:X} 0x02";
            hexRes.manufacturer = RunCommand(options, cmd);
            cmd = $"ipmitool  -I lanplus -H {options.Host} -U {options.Username} -P {options.Password} raw 0x3A 0xE4 0x00 0x{options.Slot:X} 0x03";
            hexRes.maxSpeed = RunCommand(options, cmd);
            cmd = $"ipmitool  -I lanplus -H {options.Host} -U {options.Username} -P {options.Password} raw 0x3A 0xE4 0x00 0x{options.Slot:X} 0x04";
            hexRes.model = RunCommand(options, cmd);
            cmd = $"ipmitool  -I lanplus -H {options.Host} -U {options.Username} -P {options.Password} raw 0x3A 0xE4 0x00 0x{options.Slot:X} 0x05";
            hexRes.architecture = RunCommand(options, cmd);
            cmd = $"ipmitool  -I lanplus -H {options.Host} -U {options.Username} -P {options.Password} raw 0x3A 0xE4 0x00 0x{options.Slot:X} 0x06";
            hexRes.type = RunCommand(options, cmd);
            cmd = $"ipmitool  -I lanplus -H {options.Host} -U {options.Username} -P {options.Password} raw 0x3A 0xE4 0x00 0x{options.Slot:X} 0x07";
            hexRes.socket = RunCommand(options, cmd);
            cmd = $"ipmitool  -I lanplus -H {options.Host} -U {options.Username} -P {options.Password} raw 0x3A 0xE4 0x00 0x{options.Slot:X} 0x08";
            hexRes.effectiveFamily = RunCommand(options, cmd);
            cmd = $"ipmitool  -I lanplus -H {options.Host} -U {options.Username} -P {options.Password} raw 0x3A 0xE4 0x00 0x{options.Slot:X} 0x09";
            hexRes.totalCores = RunCommand(options, cmd);
            cmd = $"ipmitool  -I lanplus -H {options.Host} -U {options.Username} -P {options.Password} raw 0x3A 0xE4 0x00 0x{options.Slot:X} 0x0A";
            hexRes.states = RunCommand(options, cmd);

            // Every reply, the id one included, must pass before decoding; the error names cmd,
            // which now holds the 0x0A request whichever reply failed.
            if (!IpmiRawOutputUtil.IsOutputValid(hexRes.id)
                || !IpmiRawOutputUtil.IsOutputValid(hexRes.name)
                || !IpmiRawOutputUtil.IsOutputValid(hexRes.manufacturer)
                || !IpmiRawOutputUtil.IsOutputValid(hexRes.maxSpeed)
                || !IpmiRawOutputUtil.IsOutputValid(hexRes.model)
                || !IpmiRawOutputUtil.IsOutputValid(hexRes.architecture)
                || !IpmiRawOutputUtil.IsOutputValid(hexRes.type)
                || !IpmiRawOutputUtil.IsOutputValid(hexRes.socket)
                || !IpmiRawOutputUtil.IsOutputValid(hexRes.effectiveFamily)
                || !IpmiRawOutputUtil.IsOutputValid(hexRes.totalCores)
                || !IpmiRawOutputUtil.IsOutputValid(hexRes.states))
            {
                return processResult("{ \"_error\": \"Unable to send IPMI RAW command: " + cmd.HidePassword().Replace("\"", "\"\"") + "\" }");
            }

            string json = CpuDPC621AVOutput(hexRes, cmd);

            return processResult(json);
        }

        /// <summary>
        /// Обработка единичной IPMI-команды тип результата string или int
        /// </summary>
        public static T1 RunOneCommand<T1, T2>(OptionsDPC621AVCPU options, string lastByte, Func<string, T1> processResult)
        {
            // lastByte is inserted verbatim as the selector, so it must already be in 0xNN form;
            // the slot is printed in hex, so slot 12 becomes 0xC.
            string cmd = $"ipmitool  -I lanplus -H {options.Host} -U {options.Username} -P {options.Password} raw 0x3A 0xE4 0x00 0x{options.Slot:X} {lastByte}";
            var ccmdRes =
                RunCommand(options, cmd);
            if (!IpmiRawOutputUtil.IsOutputValid(ccmdRes))
            {
                return processResult("{ \"_error\": \"Unable to send IPMI RAW command: " + cmd.HidePassword().Replace("\"", "\"\"") + "\" }");
            }
            HexUtils hex = new HexUtils();
            byte[] bytes = hex.HexStringToBytes(ccmdRes);
            // T2 is never instantiated; it only steers the branch, and any type other than string
            // or int yields an empty string to the callback.
            if (typeof(T2) == typeof(string))
            {
                // The whole reply is converted, since ByteSubarray spans from 0 to bytes.Length.
                return processResult(hex.BytesToAsciiString(hex.ByteSubarray(bytes, 0, bytes.Length)));
            }
            else if (typeof(T2) == typeof(int))
            {
                return processResult(BytesToInt(bytes).ToString());
            }
            return processResult("");
        }

        public static T RunCpuUtilization<T>(OptionsDPC621AVCPU options, Func<string, T> processResult)
        {
            // Validation is left to ProcessCPUUtilizationOutput, which receives the command with
            // HidePassword applied for its error text.
            string cmd = $"ipmitool  -I lanplus -H {options.Host} -U {options.Username} -P {options.Password} raw 0x3A 0xF5 0x00 0x01 0x00";
            var ccmdRes =
                RunCommand(options, cmd);

            string json = ProcessCPUUtilizationOutput(ccmdRes, cmd.HidePassword());

            return processResult(json);
        }



        public static string ProcessCPUUtilizationOutput(string text, string cmd)
        {
            if (!IpmiRawOutputUtil.IsOutputValid(text))
            {
                return "{ \"_error\": \"Unable to send IPMI RAW command: " + cmd.Replace("\"", "\"\"") + "\" }";
            }
            HexUtils hex = new HexUtils();
            byte[] bytes = hex.HexStringToBytes(text);
            var res = new CpuUtilizationResult();
            // The second reply byte is scaled from 0–255 to about 0–100: 128 gives 50, and 255
            // gives 99.6, rounded to 100. Math.Round rounds to even at midpoints. A reply shorter
            // than two bytes makes the indexing throw.
            res.CpuUtilization = (int)Math.Round(bytes[1] / 2.56);

            return JsonConvert.SerializeObject(res, Formatting.Indented);
        }

        public static int RunTest(OptionsDPC621AVCPUTEST options)
        {
            // Stored replies are fed straight to CpuDPC621AVOutput with no IPMI call; some contain
            // line breaks, so the hex parser is run on multi-line text too.
            CpuHexResult hexRes = new CpuHexResult();
            hexRes.id = "44 65 76 54 79 70 65 31 5f 43 50 55 30 00";
            hexRes.name = "43 50 55 31 00";
            hexRes.manufacturer = "49 6e 74 65 6c 28 52 29 20 43 6f 72 70 6f 72 61\n 74 69 6f 6e 00";
            hexRes.maxSpeed = "31 39 30 30 00";
            hexRes.model = "4e 41 00";
            hexRes.architecture = "78 38 36 00";
            hexRes.type = "43 50 55 00";
            hexRes.socket = "43 50 55 31 00";
            hexRes.effectiveFamily = "49 6e 74 65 6c 28 52 29 20 58 65 6f 6e 28 52 29\n 20 42 72 6f 6e 7a 65 20 33 32 30 34 20 43 50 55\n 20 40 20 31 2e 39 30 47 48 7a 00";
            hexRes.totalCores = "36 00";
            hexRes.states = "45 6e 61 62 6c 65 64 00";

            string json = CpuDPC621AVOutput(hexRes, "test");

            Console.WriteLine(json);

            return 0;
        }

        /// <summary>
        /// Each field is decoded independently from its own hex string: nine through
        /// BytesToAsciiString over the full array and two through BytesToInt. The typed result is
        /// then serialised indented.
        /// </summary>
        public static string CpuDPC621AVOutput(CpuHexResult hexResults, string cmd)
        {
            HexUtils hex = new HexUtils();

            CpuResult cpuRes = new CpuResult();

            byte[] bytes = hex.HexStringToBytes(hexResults.id);
            cpuRes.id = hex.BytesToAsciiString(hex.ByteSubarray(bytes, 0, bytes.Length));

            bytes = hex.HexStringToBytes(hexResults.name);
            cpuRes.name = hex.BytesToAsciiString(hex.ByteSubarray(bytes, 0, bytes.Length));

            bytes = hex.HexStringToBytes(hexResults.manufacturer);
            cpuRes.manufacturer = hex.BytesToAsciiString(hex.ByteSubarray(bytes, 0, bytes.Length));

            bytes = hex.HexStringToBytes(hexResults.maxSpeed);
            // maxSpeed comes from BytesToInt, the same conversion RunOneCommand applies for
            // selector 0x03, so both paths report the same number.
            cpuRes.maxSpeed = BytesToInt(bytes);

            bytes = hex.HexStringToBytes(hexResults.model);
            cpuRes.model = hex.BytesToAsciiString(hex.ByteSubarray(bytes, 0, bytes.Length));

            bytes = hex.HexStringToBytes(hexResults.architecture);
            cpuRes.architecture = hex.BytesToAsciiString(hex.ByteSubarray(bytes, 0, bytes.Length));

            bytes = hex.HexStringToBytes(hexResults.type);
            cpuRes.type = hex.BytesToAsciiString(hex.ByteSubarray(bytes, 0, bytes.Length));

            bytes = hex.HexStringToBytes(hexResults.socket);
            cpuRes.socket = hex.BytesToAsciiString(hex.ByteSubarray(bytes, 0, bytes.Length));

            bytes = hex.HexStringToBytes(hexResults.effectiveFamily);
            cpuRes.effectiveFamily = hex.BytesToAsciiString(hex.ByteSubarray(bytes, 0, bytes.Length));

            bytes = hex.HexStringToBytes(hexResults.totalCores);
            cpuRes.totalCores = BytesToInt(bytes);

            bytes = hex.HexStringToBytes(hexResults.states);
            cpuRes.states = hex.BytesToAsciiString(hex.ByteSubarray(bytes, 0, bytes.Length));

            // Serialised with Newtonsoft default naming, so the JSON keys keep the property names
            // as written, such as maxSpeed.
            string json = JsonConvert.SerializeObject(cpuRes, Formatting.Indented);

            return json;
        }

    }






}
