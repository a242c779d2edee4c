using System.IO;
using System.Linq;

namespace Vallalin.Common.Utils;

/// <summary>
/// Space of the machine's fixed disks, summed over all of them, in GB.
/// </summary>
public static class Disk
{
    private const double Gb = 1024d * 1024 * 1024;

    public static double GetTotalDisksSpaceGb() => FixedDrives().Sum(x => x.TotalSize) / Gb;

    public static double GetAvailableFreeDisksSpaceGb() => FixedDrives().Sum(x => x.AvailableFreeSpace) / Gb;

    private static IEnumerable<DriveInfo> FixedDrives() =>
        DriveInfo.GetDrives().Where(x => x.DriveType == DriveType.Fixed && x.IsReady);
}
