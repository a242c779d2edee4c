/*
 * Snapshot of a host's status, kept as the enum name together with its update time.
 */
using System;
using Vallalin.Common.Enums;

namespace Vallalin.Dal.Redis.Data
{
    public class HostStatusData
    {
        public HostStatusData(int id, HostStatus status, string info)
        {
            Id = id;
            Status = Enum.GetName(typeof(HostStatus), status);
            Info = info;
            UpdateTimeUtc = DateTime.UtcNow;
        }

        public HostStatusData()
        {
        }

        public HostStatusData(int id, HostStatus status, string info, long? startTime) : this(id, status, info)
        {
            // startTime must be in Unix milliseconds: a start 1000 ms before construction gives
            // 1000, and null leaves the work time null.
            WorkTimeInMillis = startTime == null ? null : DateTimeOffset.Now.ToUnixTimeMilliseconds() - startTime;
        }

        public int Id;
        public string Status;
        public string Info;
        public DateTime UpdateTimeUtc;
        public long? WorkTimeInMillis;
    }
}
