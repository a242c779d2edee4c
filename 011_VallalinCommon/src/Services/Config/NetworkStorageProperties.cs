/*
 * Holds the network storage mount point, which defaults to /mnt/smd.
 */
namespace Vallalin.Common.Services.Config
{
    public class NetworkStorageProperties
    {
        public string MountPoint { get; set; } = @"/mnt/smd";
    }
}
