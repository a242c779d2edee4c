/*
 * Feeds a fixed sample of management-controller info text through
 * McInfoParser.ParseSimpleAttributes and prints each key and value in single quotes, one pair per
 * line, then returns 0 as the exit value; the options argument is not read.
 */
using torderio.Options;
using Vallalin.Common.Ipmi;
using System;

namespace torderio
{
    public class McInfo
    {
        public static int RunMCINFOTEST(OptionsMCINFOTEST opts)
        {
            // The sample mixes one-line "name : value" rows with headers whose values sit on
            // indented lines below them, so both row shapes reach the parser.
            string testData = "Device ID                 : 32\n" +
                "Device Revision           : 1\n" +
                "Firmware Revision         : 0.86\n" +
                "IPMI Version              : 2.0\n" +
                "Manufacturer ID           : 50630\n" +
                "Manufacturer Name         : Unknown (0xC5C6)\n" +
                "Product ID                : 3200 (0x0c80)\n" +
                "Product Name              : Unknown (0xC80)\n" +
                "Device Available          : yes\n" +
                "Provides Device SDRs      : no\n" +
                "Additional Device Support :\n" +
                "    Sensor Device\n" +
                "    SDR Repository Device\n" +
                "    SEL Device\n" +
                "    FRU Inventory Device\n" +
                "    IPMB Event Receiver\n" +
                "    IPMB Event Generator\n" +
                "    Chassis Device\n" +
                "Aux Firmware Rev Info     :\n" +
                "    0x00\n" +
                "    0x00\n" +
                "    0x00\n" +
                "    0x00";

            var attributes = McInfoParser.ParseSimpleAttributes(testData);
            foreach (var key in attributes.Keys)
            {
                Console.WriteLine($"'{key}':'{attributes[key]}'");
            }
            return 0;
        }
    }
}
