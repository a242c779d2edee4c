/*
 * Reads one physical disk slot over IPMI by running ipmitool with a raw 0x32 0x5b request. It
 * decodes the hex reply at fixed byte offsets into a PhysicalDiskInfo and returns it as indented
 * JSON. The console and API entry points share ExecutePhysicalDisks and differ only in the
 * callback: one prints and returns 0, the other passes the text back.
 */
using Newtonsoft.Json;
using System;
using System.Linq;
using Vallalin.Common.Utils;
using torderio.Options;

namespace torderio.Disk3450a2;

public class Disk3450a2 : CommandBase
{
    #region RunPhysicalDisks
    internal static int RunPhysicalDisks(Options3450A2DISKS opts)
    {
        return ExecutePhysicalDisks(opts, resOut =>
        {
            Console.WriteLine(resOut);
            return 0;
        });
    }

    public static string RunPhysicalDisksApi(Options3450A2DISKS opts)
    {
        return ExecutePhysicalDisks(opts, resOut => resOut);
    }
    #endregion

    #region RunTests
    public static int RunTests(Options3450A2DISKSTEST opts)
    {
        var d = " 44 45 65 00 10 08 81 01 01 00 08 01 4a 42 30 4f\n" +
                " 41 33 4d 30 00 00 48 47 53 54 20 48 54 45 37 32\n" +
                " 31 30 31 30 41 39 45 36 33 30 00 00 00 00 00 00\n" +
                " 00 00 00 00 00 00 00 00 00 00 00 00 00 00 00 00\n" +
                " 00 00 00 00 00 00 00 00 00 00 00 00 0c 43 0f 00\n" +
                " 03 00 03 20 20 20 20 20 20 4a 52 31 30 30 33 34\n" +
                " 4d 31 4c 47 59 39 4b 00 cb 01 b4 88 e4 01 b4";
        var di = ParseDiskInfo(d);
        var res = JsonConvert.SerializeObject(di, Formatting.Indented);
        Console.WriteLine(res);

        return 0;
    }
    #endregion

    private static T ExecutePhysicalDisks<T>(Options3450A2DISKS opts, Func<string, T> processResult)
    {
        string cmd = $"ipmitool  -I lanplus -H {opts.Host} -U {opts.Username} -P {opts.Password} raw  0x32 0x5b 1 6 " +
                     $"{opts.Slot}";

        // The echoed command has every occurrence of the password text replaced by asterisks.
        if (opts.Verbose) Console.WriteLine(string.IsNullOrEmpty(opts.Password) ? cmd : cmd.Replace(opts.Password, "****"));

        string response = RunCommand(opts, cmd);

        // A null or empty reply skips parsing and reaches the callback unchanged.
        if (string.IsNullOrEmpty(response))
        {
            return processResult.Invoke(response);
        }

        var pInfo = ParseDiskInfo(response);

        var textResponse = JsonConvert.SerializeObject(pInfo, Formatting.Indented);
        return processResult.Invoke(textResponse);
    }

    private static PhysicalDiskInfo ParseDiskInfo(string disk)
    {
        var hu = new HexUtils();

        var bytes = hu.HexStringToBytes(disk);
        // Replies that do not convert, or are shorter than 80 bytes, yield a PhysicalDiskInfo with
        // default fields.
        if (bytes == null || bytes.Length < 80) return new PhysicalDiskInfo();

        const int offset = 10;

        // The text is trimmed and split on single spaces. One piece becomes Model with an empty
        // Vendor; otherwise the first piece is Vendor and the last is Model, so "AB  X1" gives AB
        // and X1.
        var vendor = hu.BytesToAsciiString(hu.ByteSubarray(bytes, 22, 40)).Trim().Split(" ");

        // SizeBytes is the UInt32 at byte 76, in machine byte order, times 1,048,576 as a ulong,
        // so 1000 becomes 1,048,576,000 without 32-bit overflow.
        var pInfo = new PhysicalDiskInfo
        {
            SlotNumber = bytes[offset],
            IsPresent = bytes[offset + 1],
            FirmwareVersion = hu.BytesToAsciiString(hu.ByteSubarray(bytes, offset + 2, 10)).Trim(),
            Vendor = vendor.Length < 2 ? "" : vendor.First(),
            Model = vendor.Length < 2 ? vendor.First() : vendor.Last(),
            SerialNumber = hu.BytesToAsciiString(hu.ByteSubarray(bytes, 83, 20)).Trim(),
            SizeBytes = 1_048_576UL * BitConverter.ToUInt32(hu.ByteSubarray(bytes, 76, 4))
        };

        return pInfo;
    }
}
