/*
 * Decodes memory module details from a dump of hex byte tokens into a RamInfo. Both parsers turn
 * the tokens into a list of integers and read a five-byte block holding slot, size and frequency.
 * They then decode character fields (one character per byte) and a hex serial at fixed offsets.
 * ParseRamInfo3450a2 picks its base offset from the byte at index 8 and also reads a voltage.
 * ParseRamInfo uses absolute offsets and returns null when the presence bit is clear.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
using Vallalin.Common.Extensions;
using log4net;

namespace Vallalin.Common.Ipmi
{
    public class RamInfoParser
    {
        private readonly ILog _log = LogManager.GetLogger(typeof(RamInfoParser));

        public RamInfo ParseRamInfo3450a2(string ramResult)
        {
            // Each token is read as hex by prefixing 0x. A token that fails to parse yields null,
            // and .Value then throws InvalidOperationException, failing the whole call.
            List<int> data = Regex.Split(ramResult.TrimEx(), @"\W+")
                .Select(x => "0x" + x)
                .Select(x => IpmiRawOutputUtil.ParseInteger(x).Value)
                .ToList();
            // Byte 8 selects the base: 0x2A puts the record at index 51, and any other value puts
            // it at 52. All offsets below are relative to that base.
            var startIndex = data[8] switch
            {
                0x2A => 51,
                0x2B => 52,
                _ => 52
            };
    
            var subSetData = data.Skip(startIndex).ToList();
            var firstBlockData = subSetData.Take(5).ToList();
            var slot = firstBlockData[0];
            // Size and frequency are little-endian 16-bit values. A low byte of 0x00 and a high
            // byte of 0x40 give 0 + (0x40 << 8) = 16384.
            var volume = firstBlockData[1] + (firstBlockData[2] << 8);
            var frequency = firstBlockData[3] + (firstBlockData[4] << 8);
    
            // Thirty bytes from offset 5 become the manufacturer text; the literal N/A is turned
            // into null.
            var manufacturer = string.Join("", subSetData.Skip(5).Take(30).Select(char.ConvertFromUtf32)).RemoveControlSymbols().TrimEx();
            if (manufacturer.Equals("N/A"))
            {
                manufacturer = null;
            }
    
            var voltageStr = string.Join("", subSetData.Skip(55).Take(10).Select(char.ConvertFromUtf32)).TrimEx().Replace("V", "");
            double? voltage = null;
            try
            {
                // Ten characters from offset 55 with V removed, so "1.2V" parses as 1.2 in
                // invariant culture. Empty, "null" or N/A text leaves voltage null, and a parse
                // failure is only logged.
                if (!voltageStr.Equals("") && !voltageStr.Equals("null") && !voltageStr.Equals("N/A"))
                    voltage = double.Parse(voltageStr, CultureInfo.InvariantCulture);
            }
            catch (Exception)
            {
                _log.Error("getRamInfo3450 : cannot convert '" + voltageStr + "' to string");
            }
    
            // Four bytes from offset 65 are written as two-digit uppercase hex and joined, so 0x01
            // 0xAB 0x00 0x7F gives "01AB007F". Data ending before offset 65 yields an empty
            // string, which becomes null.
            var serialData = subSetData.Skip(65).Take(4).Select(x => x.ToString("X2")).ToList();
            var serialNumber = serialData.Aggregate("", (res, b) => res + b);
            if (string.IsNullOrEmpty(serialNumber))
            {
                serialNumber = null;
            }
    
            var partNumber = string.Join("", subSetData.Skip(69).Take(22).Select(char.ConvertFromUtf32)).RemoveControlSymbols().TrimEx();
            if (string.IsNullOrEmpty(partNumber))
            {
                partNumber = null;
            }
    
            var ramResult2 = new RamInfo(slot, volume, frequency, manufacturer, serialNumber, partNumber, voltage);
            return ramResult2;
        }

        /// <summary>
        /// Uses absolute offsets: the block at 73, manufacturer at 78, serial at 138 and part
        /// number at 142. It needs at least 78 values, or indexing the block throws
        /// ArgumentOutOfRangeException. Voltage is always null, and empty strings are kept as they
        /// are.
        /// </summary>
        public RamInfo ParseRamInfo(string ramResult)
        {
            var bytes = new List<int>();
            foreach (string str in Regex.Split(ramResult.TrimEx(), @"\W+"))
            {
                var value = IpmiRawOutputUtil.ParseInteger("0x" + str);
                bytes.Add(value.Value);
            }

            var data = bytes.Skip(73).Take(5).ToList();
            var slot = data[0];
            // Integer division by 1024, so 0x00 0x40 gives 16384 / 1024 = 16, and any remainder is
            // dropped.
            var volume = (data[1] + (data[2] << 8)) / 1024;
            var frequency = data[3] + (data[4] << 8);
            // Bit 0 of byte 6 marks presence. When it is clear, the slot is logged and null is
            // returned before any text field is read.
            var present = (bytes[6] & 0x1) == 0x1;
            if (!present)
            {
                _log.Warn("RAM " + slot + " NOT PRESENT");
                return null;
            }

            var manufacturer = string.Join("", bytes.Skip(78).Take(30).Select(char.ConvertFromUtf32)).RemoveControlSymbols().TrimEx();
            var serialData = bytes.Skip(138).Take(4).Select(b => b.ToString("X2")).ToList();
            var serialNumber = serialData.Aggregate("", (res, b) => res + b);
            var partNumber = string.Join("", bytes.Skip(142).Take(22).Select(char.ConvertFromUtf32)).RemoveControlSymbols().TrimEx();

            return new RamInfo(slot, volume, frequency, manufacturer, serialNumber, partNumber, null);
        }
    }

    /// <summary>
    /// Fields are nullable, but the constructor always sets slot, volume and frequency.
    /// Manufacturer, serial number, part number and voltage may be null.
    /// </summary>
    public class RamInfo
    {
        public int? slot;
        public int? volume;
        public int? frequency;
        public string manufacturer;
        public string serialNumber;
        public string partNumber;
        public double? voltage;

        public RamInfo(int slot, int volume, int frequency, string manufacturer, string serialNumber, string partNumber, double? voltage)
        {
            this.slot = slot;
            this.volume = volume;
            this.frequency = frequency;
            this.manufacturer = manufacturer;
            this.serialNumber = serialNumber;
            this.partNumber = partNumber;
            this.voltage = voltage;
        }
    }
}
