/*
 * Renders collected device data as fixed-width text, one line per variable, grouped under block
 * headers. DumpVarsData prints a titled list of variable/datum pairs. DumpData walks a profile's
 * object blocks and then its list blocks, looking up each variable's datum in the collected data
 * by block name. Both pass every line through DumpVar, which adds IPMI sensor details from
 * IpmiSensorToString when the datum carries a sensor reading. DumpData leaves out variables whose
 * JSON has a wellKnown key.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Vallalin.Inventory.Data;
using Vallalin.Common.Ipmi;
using Vallalin.Common.Profile;
using System.Text;
using Vallalin.Inventory.DeviceModels;

namespace Vallalin.Inventory.Tools
{
    public class CollectedDataDumper
    {
        public string DumpVarsData(string title, List<Tuple<VariableInfo, VariableData>> varsData)
        {
            StringBuilder sb = new StringBuilder();
            sb.AppendLine($" == {title} ==");
            foreach (var varData in varsData)
            {
                DumpVar(sb, varData.Item1, varData.Item2);
            }
            return sb.ToString();
        }

        public string DumpData(ProfileInfo profile, CollectedDeviceData data)
        {
            StringBuilder sb = new StringBuilder();

            foreach (var bl in profile.ObjectBlocks)
            {
                // Indexes the block's data by variable name; a repeated name or a null key makes
                // ToDictionary throw.
                var obData = data?.Data?.GetValueOrDefault(bl.Name)?.ToDictionary(v => v?.Var.Name, v=>v);
                
                // Blocks with no collected data produce no header and no lines.
                if (obData == null)
                    continue;

                sb.AppendLine($" == BLOCK {bl.Name} ==");

                foreach (var v in bl.Vars)
                {
                    if (v.Json.ContainsKey("wellKnown"))
                        continue;

                    // A non-wellKnown variable with no collected datum is printed as (null).
                    DumpVar(sb, v, obData == null ? null : obData.GetValueOrDefault(v.Name));
                }
            }

            foreach (var bl in profile.ListBlocks)
            {
                var obData = data?.Data?.GetValueOrDefault(bl.Name);
                if (obData == null)
                    continue;
                // The header shows the inclusive index range: StartIndex 1 and Count 4 give
                // (1..4).
                sb.AppendLine($" == LIST BLOCK {bl.Name} ({bl.StartIndex}..{bl.StartIndex+bl.Count-1}) ==");

                foreach (var i in Enumerable.Range(bl.StartIndex, bl.Count))
                {
                    sb.AppendLine($"INDEX: {i}");
                    foreach(var v in bl.Vars)
                    {
                        if (v.Json.ContainsKey("wellKnown"))
                            continue;
                        // Picks the datum for this variable at this index. Single throws if more
                        // than one datum matches, and no match prints (null).
                        var data_ = data.Data?.GetValueOrDefault(bl.Name)?
                                .Where(id => id?.Var?.Name == v.Name && id?.Index == i);
                        DumpVar(sb, v, data_.Any() ? data_.Single() : null);
                    }
                    
                }
            }
            return sb.ToString();
        }

        void DumpVar(StringBuilder sb, VariableInfo v, VariableData? datum)
        {
            #region                       pure value
            var value = datum?.Data?.Value?.ToString();
            HostIpmiSensor? pureSensor = datum?.Data?.IpmiSensorData;
            #endregion                   

            #region                       IPMI sensors
            if (pureSensor != null)
            {
                var sensorStringDump = IpmiSensorToString(v, pureSensor);
                string sensorNature = !string.IsNullOrEmpty(v.Units) ? $",{v.Units}" : "";
                // A sensor value reads like "12 <Type,Units>" followed by the tab-led IPMI
                // details; the ",Units" part is dropped when Units is empty.
                value = $"{value} <{v.Type}{sensorNature}>{sensorStringDump}";
            }
            #endregion

            var source = datum?.Source?.Source ?? "";
            // Keeps only the last 30 characters so the source fits its column. A 45-character
            // source keeps characters 15 to 44, and a shorter one is kept whole.
            source = source.Substring(source.Length - 30 < 0 ? 0 : source.Length - 30);
            var st = "";
            if (datum?.Data?.Status != null)
            {
                // The status is cut to its first three characters to fit the 3-wide column.
                st = datum.Data.Status.Length <= 3
                    ? datum.Data.Status
                    : datum.Data.Status.Substring(0, 3);
            }
            // The columns are the scope letter, the name cut to 25 and left-aligned, the source
            // left-aligned in 30, the status in 3, then the value, or (null) when it is null or
            // empty.
            sb.AppendFormat(
                "{0} {1,-25} {2,-30}: {3,-3} {4}",
                v.Scope.ToSingleChar(),
                v.Name.Substring(0, Math.Min(v.Name.Length, 25)),
                source,
                st,
                !string.IsNullOrEmpty(value) ? value : "(null)"
            );
            sb.AppendLine();
            return;
        }

        /// <summary>
        /// Builds the sensor suffix. State and event status are always written, and each threshold
        /// and the scale only when set; a null sensor gives an empty string.
        /// </summary>
        object IpmiSensorToString(VariableInfo v, HostIpmiSensor s)
        {
            StringBuilder sb = new StringBuilder();
            if (s != null)
            {
                sb.Append(
                    $"\tIPMI "
                );
                sb.Append(
                    $"st {s.State} "
                );
                sb.Append(
                    $"ev_st {s.EventStatus} "
                );
                if (s.LowNonCritical.HasValue)
                    sb.Append(
                        $"lo_nc {s.LowNonCritical} "
                    );
                if (s.LowCritical.HasValue)
                    sb.Append(
                        $"lo_c {s.LowCritical} "
                    );
                if (s.LowNonRecoverable.HasValue)
                    sb.Append(
                        $"lo_nr {s.LowNonRecoverable} "
                    );
                if (s.UpperNonCritical.HasValue)
                    sb.Append(
                        $"up_nc {s.UpperNonCritical} "
                    );
                if (s.UpperCritical.HasValue)
                    sb.Append(
                        $"up_c {s.UpperCritical} "
                    );
                if (s.UpperNonRecoverable.HasValue)
                    sb.Append(
                        $"up_nr {s.UpperNonRecoverable} "
                    );
                if (s.Scale != null)
                    sb.Append(
                        $"units {s.Scale}"
                    );
            }

            return sb.ToString();
        
        }
    }
}
