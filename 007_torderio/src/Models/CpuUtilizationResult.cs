/*
 * Holds the single integer that the CPU and raid-list output methods serialize.
 */
namespace torderio.Models
{
    public class CpuUtilizationResult
    {
        public int CpuUtilization { set; get; }
    }
}
