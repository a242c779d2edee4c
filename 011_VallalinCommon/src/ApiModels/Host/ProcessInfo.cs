/*
 * Describes one process by Pid and name, with double values for CPU load, RAM, and read and write
 * rates.
 */
namespace Vallalin.Common.ApiModels.Host
{
    public class ProcessInfo
    {
        public int Pid { get; set; }

        public string Name { get; set; }

        public double CpuLoad { get; set; }

        public double Ram { get; set; }

        public double ReadPerSecond { get; set; }

        public double WritePerSecond { get; set; }
    }
}
