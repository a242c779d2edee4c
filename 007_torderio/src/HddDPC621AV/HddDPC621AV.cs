/*
 * Collects ten text attributes of one drive, addressed by controller and slot, through ten raw
 * IPMI 0x3A 0xE4 0x01 queries that differ only in their last byte, 0x00 to 0x09. ExecuteRun stores
 * each hex reply in an HddHexResult and rejects the set if any reply is empty. HddDPC621AVOutput
 * then checks every reply with IpmiRawOutputUtil, converts each to ASCII in an HddResult and
 * serializes that as indented JSON. RunTest sends embedded hex replies through the same output
 * method.
 */
using torderio.Models;
using torderio.Options;
using Newtonsoft.Json;
using Vallalin.Common.Ipmi;
using Vallalin.Common.Utils;
using Vallalin.Common.Extensions;


namespace torderio.HddDPC621AV
{

    /// <summary>
    /// All members are static. The generic callback on ExecuteRun lets the console and API paths
    /// share one query sequence and differ only in what they return.
    /// </summary>
    public class HddDPC621AV : CommandBase
    {
        /// <summary>
        /// Prints the JSON or the error text and returns exit code 0 in both cases, so a failed
        /// query is not visible in the exit code.
        /// </summary>
        internal static int Run(OptionsDPC621AVHDD opts)
        {
            return ExecuteRun(opts, (resOut) =>
            {
                Console.WriteLine(resOut);
                return 0;
            });
        }

        /// <summary>
        /// Returns exactly the text the console entry would print.
        /// </summary>
        public static string RunApi(OptionsDPC621AVHDD opts)
        {
            return ExecuteRun(opts, resOut => resOut);
        }

        /// <summary>
        /// Получает информацию о диске в виде hex, 
        /// конвертирует её в Ascii и передаёт результат в processResult
        /// </summary>
        public static T ExecuteRun<T>(OptionsDPC621AVHDD options, Func<string, T> processResult)
        {
            HddHexResult hexResults = new HddHexResult();

            // Control and Slot are formatted as uppercase hex without padding, so slot 10 is sent
            // as 0xA and 255 as 0xFF. The trailing byte selects which attribute comes back.
            string rawcommand = $"ipmitool  -I lanplus -H {options.Host} -U {options.Username} -P {options.Password} raw 0x3A 0xE4 0x01 0x{options.Control:X} 0x{options.Slot:X} 0x00";
            hexResults.name = RunCommand(options, rawcommand);

            rawcommand = $"ipmitool  -I lanplus -H {options.Host} -U {options.Username} -P {options.Password} raw 0x3A 0xE4 0x01 0x{options.Control:X} 0x{options.Slot:X} 0x01";
            hexResults.serialNumber = RunCommand(options, rawcommand);

            rawcommand = $"ipmitool  -I lanplus -H {options.Host} -U {options.Username} -P {options.Password} raw 0x3A 0xE4 0x01 0x{options.Control:X} 0x{options.Slot:X} 0x02";
            hexResults.manufacturer = RunCommand(options, rawcommand);

            // The queries run one after another and none is skipped when an earlier reply is
            // empty, because replies are only checked after all ten have been sent.
            rawcommand = $"ipmitool  -I lanplus -H {options.Host} -U {options.Username} -P {options.Password} raw 0x3A 0xE4 0x01 0x{options.Control:X} 0x{options.Slot:X} 0x03";
            hexResults.location = RunCommand(options, rawcommand);

            rawcommand = $"ipmitool  -I lanplus -H {options.Host} -U {options.Username} -P {options.Password} raw 0x3A 0xE4 0x01 0x{options.Control:X} 0x{options.Slot:X} 0x04";
            hexResults.protocol = RunCommand(options, rawcommand);

            rawcommand = $"ipmitool  -I lanplus -H {options.Host} -U {options.Username} -P {options.Password} raw 0x3A 0xE4 0x01 0x{options.Control:X} 0x{options.Slot:X} 0x05";
            hexResults.model = RunCommand(options, rawcommand);

            rawcommand = $"ipmitool  -I lanplus -H {options.Host} -U {options.Username} -P {options.Password} raw 0x3A 0xE4 0x01 0x{options.Control:X} 0x{options.Slot:X} 0x06";
            hexResults.revision = RunCommand(options, rawcommand);

            rawcommand = $"ipmitool  -I lanplus -H {options.Host} -U {options.Username} -P {options.Password} raw 0x3A 0xE4 0x01 0x{options.Control:X} 0x{options.Slot:X} 0x07";
            hexResults.encryptionStatus = RunCommand(options, rawcommand);

            rawcommand = $"ipmitool  -I lanplus -H {options.Host} -U {options.Username} -P {options.Password} raw 0x3A 0xE4 0x01 0x{options.Control:X} 0x{options.Slot:X} 0x08";
            hexResults.type = RunCommand(options, rawcommand);

            rawcommand = $"ipmitool  -I lanplus -H {options.Host} -U {options.Username} -P {options.Password} raw 0x3A 0xE4 0x01 0x{options.Control:X} 0x{options.Slot:X} 0x09";
            hexResults.state = RunCommand(options, rawcommand);

            // If any of the ten replies is null or empty, the whole result becomes one error
            // object and no partial data is returned.
            if (string.IsNullOrEmpty(hexResults.name) ||
                string.IsNullOrEmpty(hexResults.serialNumber) ||
                string.IsNullOrEmpty(hexResults.manufacturer) ||
                string.IsNullOrEmpty(hexResults.location) ||
                string.IsNullOrEmpty(hexResults.protocol) ||
                string.IsNullOrEmpty(hexResults.model) ||
                string.IsNullOrEmpty(hexResults.revision) ||
                string.IsNullOrEmpty(hexResults.encryptionStatus) ||
                string.IsNullOrEmpty(hexResults.type) ||
                string.IsNullOrEmpty(hexResults.state))
            {
                // Unlike the error built by HddDPC621AVOutput, this message does not name the
                // command.
                return processResult.Invoke("{ \"_error\": \"Unable to send IPMI RAW command\" }");
            }
            else
            {
                // The command text passed on is the last one built, the 0x09 query, after
                // HidePassword. It only appears in the output when validation fails.
                var response = HddDPC621AVOutput(hexResults, rawcommand.HidePassword());
                return processResult.Invoke(response);
            }
        }

        /// <summary>
        /// Formats fixed hex replies, one per attribute, through HddDPC621AVOutput with "test" as
        /// the command text, then prints the JSON and returns 0.
        /// </summary>
        public static int RunTest(OptionsDPC621AVHDDTEST options)
        {
            HddHexResult hexResults = new HddHexResult();

            hexResults.name = " 53 41 54 41 5f 44 65 76 69 63 65 30 5f 50 6f 72\n" +
                              " 74 34 00";
            hexResults.serialNumber = "41 32 31 4e 36 30 36 31 34 34 32 30 30 30 30 36\n" +
                                      " 39 00";
            hexResults.manufacturer = "4e 2f 41 00";
            hexResults.location = "4e 41 00";
            hexResults.protocol = "53 41 54 41 00";
            hexResults.model = "4f 43 5a 20 49 4e 54 52 45 50 49 44 20 33 36 30\n" +
                               " 30 00";
            hexResults.revision = "4e 41 00";
            hexResults.encryptionStatus = "4e 41 00";
            hexResults.type = "53 53 44 00";
            hexResults.state = "45 6e 61 62 6c 65 64 00";

            string response = HddDPC621AVOutput(hexResults, "test");

            Console.WriteLine(response);

            return 0;
        }

        /// <summary>
        /// All ten hex strings are validated before any conversion. A single failure returns an
        /// error that names cmd, with every double quote in it doubled.
        /// </summary>
        public static string HddDPC621AVOutput(HddHexResult hexResults, string cmd)
        {
            if (IpmiRawOutputUtil.IsOutputValid(hexResults.name) == false ||
                IpmiRawOutputUtil.IsOutputValid(hexResults.serialNumber) == false ||
                IpmiRawOutputUtil.IsOutputValid(hexResults.manufacturer) == false ||
                IpmiRawOutputUtil.IsOutputValid(hexResults.location) == false ||
                IpmiRawOutputUtil.IsOutputValid(hexResults.protocol) == false ||
                IpmiRawOutputUtil.IsOutputValid(hexResults.model) == false ||
                IpmiRawOutputUtil.IsOutputValid(hexResults.revision) == false ||
                IpmiRawOutputUtil.IsOutputValid(hexResults.encryptionStatus) == false ||
                IpmiRawOutputUtil.IsOutputValid(hexResults.type) == false ||
                IpmiRawOutputUtil.IsOutputValid(hexResults.state) == false)
            {
                return "{ \"_error\": \"Unable to send IPMI RAW command: " + cmd.Replace("\"", "\"\"") + "\" }";
            }
            else
            {
                // Each attribute goes through the same three steps: hex text to bytes,
                // ByteSubarray from index 0 over the array's full length, then bytes to an ASCII
                // string.
                HexUtils hu = new HexUtils();

                HddResult hddResult = new HddResult();

                byte[] bytes = hu.HexStringToBytes(hexResults.name);
                hddResult.name = hu.BytesToAsciiString(hu.ByteSubarray(bytes, 0, bytes.Length));

                bytes = hu.HexStringToBytes(hexResults.serialNumber);
                hddResult.serialNumber = hu.BytesToAsciiString(hu.ByteSubarray(bytes, 0, bytes.Length));

                bytes = hu.HexStringToBytes(hexResults.manufacturer);
                hddResult.manufacturer = hu.BytesToAsciiString(hu.ByteSubarray(bytes, 0, bytes.Length));

                bytes = hu.HexStringToBytes(hexResults.location);
                hddResult.location = hu.BytesToAsciiString(hu.ByteSubarray(bytes, 0, bytes.Length));

                bytes = hu.HexStringToBytes(hexResults.protocol);
                hddResult.protocol = hu.BytesToAsciiString(hu.ByteSubarray(bytes, 0, bytes.Length));

                bytes = hu.HexStringToBytes(hexResults.model);
                hddResult.model = hu.BytesToAsciiString(hu.ByteSubarray(bytes, 0, bytes.Length));

                bytes = hu.HexStringToBytes(hexResults.revision);
                hddResult.revision = hu.BytesToAsciiString(hu.ByteSubarray(bytes, 0, bytes.Length));

                bytes = hu.HexStringToBytes(hexResults.encryptionStatus);
                hddResult.encryptionStatus = hu.BytesToAsciiString(hu.ByteSubarray(bytes, 0, bytes.Length));

                bytes = hu.HexStringToBytes(hexResults.type);
                hddResult.type = hu.BytesToAsciiString(hu.ByteSubarray(bytes, 0, bytes.Length));

                bytes = hu.HexStringToBytes(hexResults.state);
                hddResult.state = hu.BytesToAsciiString(hu.ByteSubarray(bytes, 0, bytes.Length));

                // The JSON has one member per HddResult property, in declaration order.
                return JsonConvert.SerializeObject(hddResult, Formatting.Indented);
            }
        }
    }
}
