/*
 * Reads the memory record for one slot with a single ipmitool raw request and turns the hex reply
 * into the library's RamInfo through RamInfoParser, then serializes it as indented JSON. RunInfo
 * prints the text and RunInfoApi returns it; both share ExecuteRunInfo and differ only in the
 * callback they pass. RunTest runs the same parsing on a built-in hex dump, so the parser can be
 * exercised without a device.
 */
using Vallalin.Common.Ipmi;
using torderio.Options;
using Newtonsoft.Json;
using System;
using Vallalin.Common.Extensions;

namespace torderio {
    public class RamInfo : CommandBase {
        /// <summary>
        /// Parses a fixed multi-line dump and prints the JSON. The verbatim string keeps its line
        /// breaks and leading spaces between rows, so the parser receives that layout rather than a
        /// single line.
        /// </summary>
        public static int RunTest() {

            string hexDump = @"44 45 a7 02 08 00 81 00 40 4e 6f 64 65 30 5f 44
 69 6d 6d 30 00 00 00 00 00 00 00 00 00 00 00 00
 00 00 00 00 00 00 00 00 00 00 00 00 00 00 00 00
 00 00 00 00 00 00 00 00 00 00 00 00 00 00 00 00
 00 00 00 00 00 00 00 00 00 01 00 20 55 08 4d 69
 63 72 6f 6e 00 00 00 00 00 00 00 00 00 00 00 00
 00 00 00 00 00 00 00 00 00 00 00 00 1a 00 00 00
 00 00 00 00 00 00 80 00 00 00 00 00 00 00 00 00
 31 2e 32 56 00 00 00 00 00 00 b1 02 23 ba 31 38
 41 53 46 31 47 37 32 50 5a 2d 32 47 31 41 32 00
 00 00 00 00 00 00 00 00 00 00 00 00 00 00 00 00
 00 00 00 00 00 00 00 00 00 00 00 00 00 00 00 00
 00 00 00 00 00 00 00 00 00 00 00 00 00 00 00 00
 00 00 00 00 00 00 00 00 00 00 00 00 00 00 00 00
 00 00 00 00 00 00 00 00 00 00 00 00 00 00 00 00
 00 00 00 00 00 00 00 00 00 00 00 00 00 00 00 00
 00 00 00 00 00 00 00 00 00 00 00 00 00 00 00 00
 00 00 00 00 00 00 00 00 00 00 00 00 00 00 00 00
 00 00 00 00 00 00 00 00 00 00 00 00 00 00 00 00
 00 00 00 00 00 00 00 00 00 00 00 00 00 00 00 00
 00 00 00 00 00 00 00 00 00 00 00 00 00 00 00 00
 00 00 00 00 00 00 00 00 00 00 00 00 00 00 00 00
 00 00 00 00 00 00 00 00 00 00 00 00 00 00 00 00
 00 00 00 00 00 00 00 00 00 00 00 00 00 00 00 00
 00 00 00 00 00 00 00 00 00 00 00 00 00 00 00 00
 00 00 00 00 00 00 00 00 00 00 00 00 00 00 00 00
 00 00 00 00 00 00 00 00 00 00 00 00 00 00 00 00
 00 00 00 00 00 00 00 00 00 00 00 00 00 00 00 00
 00 00 00 00 00 00 00 00 00 00 00 00 00 00 00 00
 00 00 00 00 00 00 00 00 00 00 00 00 00 00 00 00
 00 00 00 00 00 00 00 00 00 00 00 00 00 00 00 00
 00 00 00 00 00 00 00 00 00 00 00 00 00 00 00 00
 00 00 00 00 00 00 00 00 00 00 00 00 00 00 00 00
 00 00 00 00 00 00 00 00 00 00 00 00 00 00 00 00
 00 00 00 00 00 00 00 00 00 00 00 00 00 00 00 00
 00 00 00 00 00 00 00 00 00 00 00 00 00 00 00 00
 00 00 00 00 00 00 00 00 00 00 00 00 00 00 00 00
 00 00 00 00 00 00 00 00 00 00 00 00 00 00 00 00
 00 00 00 00 00 00 00 00 00 00 00 00 00 00 00 00
 00 00 00 00 00 00 00 00 00 00 00 00 00 00 00 00
 00 00 00 00 00 00 00 00 00 00 00 00 00 00 00 00
 00 00 00 00 00 00 00 00 00 00 00 00 00 00 00 00
 00 00 00 00 00 00 00 00 00 00 00 00 00 00 00 00
 00 00 00 00 00 00 00 00 00 00 00 00 00 00 00 00
 00 00 00 00 00 00 00 00 00 00 00 00 00 00 00 00
 00 00 00 00 00 00 00 00 00 00 00 00 00 00 00 00
 00 00 00 00 00 00 00 00 00 00 00 00 5b 25 73 3a";

            // Fully qualified because this class is itself named RamInfo in namespace torderio,
            // and an unqualified RamInfo here would resolve to this class.
            Vallalin.Common.Ipmi.RamInfo ramInfo = new RamInfoParser().ParseRamInfo(hexDump);

            Console.WriteLine(JsonConvert.SerializeObject(ramInfo, Formatting.Indented));
            return 0;
        }

        /// <summary>
        /// Console entry point: prints the JSON or error text and returns 0 in both cases.
        /// </summary>
        public static int RunInfo(OptionsRAMINFO options) {

            return ExecuteRunInfo(options,
                            serializedInfo => {
                                Console.WriteLine(serializedInfo);
                                return 0;
                            }
                        );
        }

        /// <summary>
        /// Returns the serialized result or error object as a string, for callers that handle the
        /// output themselves.
        /// </summary>
        public static string RunInfoApi(OptionsRAMINFO options) {
            return ExecuteRunInfo(
                            options, 
                            serializedInfo => serializedInfo
                        );
        }

        /// <summary>
        /// The slot is written as uppercase hex, so slot 12 is sent as 0xC. Unlike the RamDPC621AV
        /// commands, there is no separate check for session-failure text here; only IsOutputValid
        /// guards the parse.
        /// </summary>
        private static T ExecuteRunInfo<T>(OptionsRAMINFO options, Func<string, T> processResult) {
            string cmd = $"ipmitool -I lanplus -H {options.Host} -U {options.Username} -P {options.Password} raw 0x32 0x5b 0x1 0x2 0x{options.Slot.ToString("X")}";
            string res = RunCommand(options, cmd);
            if (!IpmiRawOutputUtil.IsOutputValid(res)) {
                return processResult.Invoke("{ \"_error\": \"Unable to send IPMI RAW command: " + cmd.HidePassword().Replace("\"", "\"\"") + "\" }");
            }

            // Trimmed so surrounding whitespace and the trailing newline in the ipmitool output
            // are not passed to the parser.
            Vallalin.Common.Ipmi.RamInfo ramInfo = new RamInfoParser().ParseRamInfo(res.Trim());
            string serializedInfo = JsonConvert.SerializeObject(ramInfo, Formatting.Indented);
            return processResult.Invoke(serializedInfo);
        }
    }
}
