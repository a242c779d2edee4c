/*
 * Reads one CPU's description from a BMC with the raw IPMI request 0x32 0x5b 0x1 0x1 plus the
 * slot, and turns the fixed-layout hex reply into indented JSON of CpuResult. Execute3450A2CPU
 * builds and runs the ipmitool command, then hands the parsed JSON to a callback. Through that
 * callback, Run3450A2CPU prints the JSON and returns 0, while Run3450A2CPUApi returns the string
 * itself. Process3450A2Output does all the parsing and can be called directly, as Run3450A2CPUTest
 * does with a stored reply.
 */
using System;
using Vallalin.Common.Utils;
using Vallalin.Common.Ipmi;
using torderio.Options;
using Newtonsoft.Json;
using Vallalin.Common.Extensions;

namespace torderio.Cpu3450a2
{
    public class CpuResult
    {
        public int index { get; set; }
        public int coreCount { get; set; }
        public int threadCount { get; set; }
        public string stepping { get; set; }
        /// <summary>
        /// Частота в мегагерцах
        /// </summary>
        public int frequency { get; set; }
        public string vendor { get; set; }
        public string familyName { get; set; }
        public string modelIdName { get; set; }
        public string brandIdName { get; set; }
    }

    public class Cpu3450a2 : CommandBase
    {
        internal static int Run3450A2CPU(Options3450A2CPU options)
        {
            return Execute3450A2CPU(options, processed =>
            {
                Console.WriteLine(processed);
                return 0;
            });
        }

        public static string Run3450A2CPUApi(Options3450A2CPU options)
        {
            return Execute3450A2CPU(options, processed =>
            {
                return processed;
            });
        }

        public static int Run3450A2CPUTest(Options3450A2CPUTEST options)
        {
            // A stored reply in spaced hex form, line breaks included, lets the parser be checked
            // without a BMC.
            string text = "\n             44 45 9d 00 01 00 81 01 08 28 43 50 55 5f 30 29\n 00 01 0a 14 53 4b 58 20 55 30 00 00 98 08 00 00\n 47 65 6e 75 69 6e 65 49 6e 74 65 6c 00 00 00 00\n 58 65 6f 6e 20 53 63 61 6c 61 62 6c 65 20 66 61\n 6d 69 6c 79 00 00 00 00 00 00 00 00 00 00 53 6b\n 79 6c 61 6b 65 00 00 00 00 00 00 00 00 00 00 00\n 00 00 00 00 00 00 00 00 00 00 00 00 49 6e 74 65\n 6c 28 52 29 20 58 65 6f 6e 28 52 29 20 53 69 6c\n 76 65 72 20 34 31 31 34 20 43 50 55 20 40 20 32\n 2e 32 30 47 48 7a 00 00 00 00 00 00 00 00 35 36\n 36 62 00 00 00 00 62 31 63 39 63 65 63 64";
            string json = Process3450A2Output(text, "test");

            Console.WriteLine(json);

            return 0;
        }

        public static string Process3450A2Output(string text, string cmd)
        {
            // An invalid reply becomes an "_error" JSON string instead of an exception, and double
            // quotes in cmd are doubled before it is embedded.
            if (!IpmiRawOutputUtil.IsOutputValid(text))
            {
                return "{ \"_error\": \"Unable to send IPMI RAW command: " + cmd.Replace("\"", "\"\"") + "\" }";
            }
            HexUtils hex = new HexUtils();
            byte[] bytes = hex.HexStringToBytes(text);
            CpuResult res = new CpuResult();
            // Fields sit at fixed positions from byte 17: index, cores and threads in 17–19,
            // stepping 20–27, frequency 28–31, vendor 32–47, family 48–77, model 78–107 and brand
            // 108–157. A reply shorter than 28 bytes makes the indexing or Array.Copy throw.
            int offset = 17;
            res.index = bytes[offset];
            res.coreCount = bytes[offset + 1];
            res.threadCount = bytes[offset + 2];
            byte[] t = new byte[8];
            Array.Copy(bytes, offset + 3, t, 0, 8);
            // конвертируем в строку, считая что каждый байт часть unicode символа
            res.stepping = hex.BytesToAsciiString(t);
            // 4 байта обратный порядок, считать от старшего к младшему
            byte[] ubytes = hex.ByteSubarray(bytes, offset + 11, 4);
            // Little-endian assembly: bytes 10 27 00 00 give 0x2710 = 10000, and a last byte of
            // 0x80 or more makes the signed sum negative.
            res.frequency = ubytes[0] + (ubytes[1] << 8) + (ubytes[2] << 16) + (ubytes[3] << 24);
            // конвертируем в строку, считая что каждый байт часть unicode символа
            res.vendor = hex.BytesToAsciiString(hex.ByteSubarray(bytes, offset + 15, 16));
            res.familyName = hex.BytesToAsciiString(hex.ByteSubarray(bytes, offset + 31, 30));
            res.modelIdName = hex.BytesToAsciiString(hex.ByteSubarray(bytes, offset + 61, 30));
            res.brandIdName = hex.BytesToAsciiString(hex.ByteSubarray(bytes, offset + 91, 50));

            string json = JsonConvert.SerializeObject(res, Formatting.Indented);

            return json;
        }


        private static T Execute3450A2CPU<T>(Options3450A2CPU options, Func<string, T> processResult)
        {
            string cmd2 =
                $"ipmitool  -I lanplus -H {options.Host} -U {options.Username} -P {options.Password} raw 0x32 0x5b 0x1 0x1 0x{options.Slot:X}";
            var cmdRes = RunCommand(options, cmd2);

            // An empty or null reply skips parsing and reaches the callback unchanged, so the CLI
            // prints an empty line and the API returns it as is.
            if (string.IsNullOrEmpty(cmdRes))
                return processResult(cmdRes);
            string json = Process3450A2Output(cmdRes, cmd2.HidePassword());

            return processResult(json);
        }

    }
}
