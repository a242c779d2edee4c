/*
 * Holds two double totals: disk space and free disk space across disks.
 */
namespace Vallalin.Common.ApiModels
{
    public class DiskInfoModel
    {
        public double TotalDisksSpaceGb { get; set; }

        public double TotalFreeDisksSpaceGb { get; set; }
    }
}
