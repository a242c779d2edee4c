/*
 * Describes one drive: total and free space in gigabytes, its System.IO drive type, readiness,
 * name, file-system format, volume label and root path.
 */
using System.IO;

namespace Vallalin.Common.ApiModels
{
    public class DiskModel
    {

        /// <summary>
        /// A double, so fractional gigabytes are kept.
        /// </summary>
        public double DiskSpaceGb { get; set; }

        public double FreeDiskSpaceGb { get; set; }

        public DriveType Type { get; set; }

        public bool IsReady { get; set; }

        public string Name { get; set; }

        public string DriveFormat { get; set; }

        public string VolumeLabel { get; set; }

        public string RootDirectory { get; set; }
    }
}
