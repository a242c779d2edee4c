/*
 * Reads memory module details for one slot by sending a raw IPMI command through
 * CommandBase.RunCommand. The raw reply is checked for validity, parsed with RamInfoParser and
 * returned as indented JSON. Run3450A2RAM prints that JSON and Run3450A2RAMApi returns it, both
 * through Execute3450A2RAM with a different result handler. Run3450A2RAMTest pushes a built-in
 * reply through the same Process3450A2Output step without any device.
 */
using CommandLine;
using torderio.Options;
using Vallalin.Common.Ipmi;
using Vallalin.Common.Utils;
using log4net;
using Newtonsoft.Json;
using System;
using System.Linq;
using Vallalin.Common.Extensions;

namespace torderio
{
    /// <summary>
    /// Derives from CommandBase so that RunCommand, with its stub modes, can be called unqualified.
    /// </summary>
    public class Ram3450a2 : CommandBase
    {
        internal static int Run3450A2RAM(Options3450A2RAM options)
        {
            return Execute3450A2RAM<int>(options, (res) => { Console.WriteLine(res); return 0; });
        }

        public static string Run3450A2RAMApi(Options3450A2RAM options)
        {
            return Execute3450A2RAM<string>(options, (res) => res);
        }

        public static int Run3450A2RAMTest(Options3450A2RAMTEST opts)
        {
            string testStr = "\n" +
                "  44 45 67 00 08 00 81 00 2b 28 43 50 55 5f 30 29\n 20 2f 20 28 43 68 61 6e 6e 65 6c 5f 41 29 20 2f\n 20 28 43 68 61 6e 6e 65 6c 5f 41 20 44 49 4d 4d\n 5f 30 29 00 01 00 00 00 00 4e 2f 41 00 00 00 00\n 00 00 00 00 00 00 00 00 00 00 00 00 00 00 00 00\n 00 00 00 00 00 00 00 4e 2f 41 00 00 00 00 00 00\n 00 00 00 00 00 00 00 00 00 00 00 4e 2f 41 00 00\n 00 00 00 00 00 00 00 00 00 00 00 00 00 00 00 00\n 00 00 00 00 00 00 00 00 00 00 00 00 00 00 00 01\n 00 00 00 00 00 00 00 00 00 00 00"
                ;

            testStr = "\n" +
                " 44 45 67 00 08 01 81 00 2b 28 43 50 55 5f 30 29\n 20 2f 20 28 43 68 61 6e 6e 65 6c 5f 41 29 20 2f\n 20 28 43 68 61 6e 6e 65 6c 5f 41 20 44 49 4d 4d\n 5f 31 29 00 02 00 00 00 00 4e 2f 41 00 00 00 00\n 00 00 00 00 00 00 00 00 00 00 00 00 00 00 00 00\n 00 00 00 00 00 00 00 4e 2f 41 00 00 00 00 00 00\n 00 00 00 00 00 00 00 00 00 00 00 4e 2f 41 00 00\n 00 00 00 00 00 00 00 00 00 00 00 00 00 00 00 00\n 00 00 00 00 00 00 00 00 00 00 00 00 00 00 00 02\n 00 00 01 00 00 00 00 00 00 00 00"
                + "\n            ";

            testStr = "44 45 67 00 08 02 81 00 2b 28 43 50 55 5f 30 29\n" +
                " 20 2f 20 28 43 68 61 6e 6e 65 6c 5f 42 29 20 2f\n" +
                " 20 28 43 68 61 6e 6e 65 6c 5f 42 20 44 49 4d 4d\n" +
                " 5f 30 29 00 03 00 00 00 00 4e 2f 41 00 00 00 00\n" +
                " 00 00 00 00 00 00 00 00 00 00 00 00 00 00 00 00\n" +
                " 00 00 00 00 00 00 00 4e 2f 41 00 00 00 00 00 00\n" +
                " 00 00 00 00 00 00 00 00 00 00 00 4e 2f 41 00 00\n" +
                " 00 00 00 00 00 00 00 00 00 00 00 00 00 00 00 00\n" +
                " 00 00 00 00 00 00 00 00 00 00 00 00 00 00 00 03\n" +
                " 01 00 00 00 00 00 00 00 00 00 00\n" +
                " \n";

            // Twenty-five rows of sixteen zero bytes, 400 bytes in all, are placed between the
            // leading rows and the short tail row of the final sample.
            var zeroLine = " 00 00 00 00 00 00 00 00 00 00 00 00 00 00 00 00\n";
            var zeroBlock = new System.Text.StringBuilder();
            for (int i = 0; i < 25; i++)
            {
                zeroBlock.Append(zeroLine);
            }

            testStr = " 44 45 a7 02 08 01 81 00 2a 28 43 50 55 5f 30 29\n" +
                " 20 2f 20 28 43 68 61 6e 6e 65 6c 5f 41 29 20 2f\n" +
                " 20 28 43 68 61 6e 6e 65 6c 5f 41 20 44 49 4d 4d\n" +
                " 5f 31 29 02 00 00 00 00 4e 2f 41 00 00 00 00 00\n" +
                " 00 00 00 00 00 00 00 00 00 00 00 00 00 00 00 00\n" +
                " 00 00 00 00 00 00 4e 2f 41 00 00 00 00 00 00 00\n" +
                " 00 00 00 00 00 00 00 00 00 00 4e 2f 41 00 00 00\n" +
                " 00 00 00 00 00 00 00 00 00 00 00 00 00 00 00 00\n" +
                " 00 00 00 00 00 00 00 00 00 00 00 00 00 00 01 00\n" +
                " 00 01 00 00 00 00 00 00 00 00 00 00 00 00 00 00\n" +
                zeroBlock.ToString() +
                " 00 00 00 00 d0 b3 40 00 d0 b3";

            // The literal "test" only shows up in the output if the sample fails validation and
            // the error JSON is built.
            string ret = Process3450A2Output(testStr, "test");

            Console.WriteLine(ret);
            return 0;
        }

        public static string Process3450A2Output(string text, string cmd)
        {
            if (!IpmiRawOutputUtil.IsOutputValid(text))
            {
                // Double quotes in the command are doubled, so a"b turns into a""b, before the
                // command is placed in the hand-built error object.
                return "{ \"_error\": \"Unable to send IPMI RAW command: " + cmd.Replace("\"", "\"\"") + "\" }";
            }

            var result = new RamInfoParser().ParseRamInfo3450a2(text);
            string output = JsonConvert.SerializeObject(result, Formatting.Indented);

            return output;
        }

        /// <summary>
        /// With Json.NET's default settings these lowercase property names become JSON keys as
        /// written, and voltage is nullable, so it can come out as null.
        /// </summary>
        public class RamResult
        {
            public int index { get; set; }
            public int volume { get; set; }
            public string manufacturer { get; set; }
            public int frequency { get; set; }
            public string serialNumber { get; set; }
            public string partNumber { get; set; }
            public double? voltage { get; set; }
        }

        private static T Execute3450A2RAM<T>(Options3450A2RAM options, Func<string, T> processResult)
        {
            // The slot goes in as hexadecimal with a 0x prefix, so Slot 10 becomes 0xA and Slot 2
            // becomes 0x2. The host, user and password sit in the exact -H/-U/-P order that
            // MaskCredentials looks for, and the double space after the program name is dropped
            // when the command is split.
            string cmd = $"ipmitool  -I lanplus -H {options.Host} -U {options.Username} -P {options.Password} raw 0x32 0x5b 0x1 0x2 0x{options.Slot:X}";
            string ret = RunCommand(options, cmd);

            // Empty output, as from a missing stub file, goes to the handler as it is, so no error
            // JSON is produced for it and Run3450A2RAM prints a blank line.
            if (string.IsNullOrEmpty(ret))
            {
                return processResult.Invoke(ret);
            }

            // The command passes through HidePassword before it can be placed in the error text.
            string output = Process3450A2Output(ret, cmd.HidePassword());
            return processResult.Invoke(output);
        }
    }
}
