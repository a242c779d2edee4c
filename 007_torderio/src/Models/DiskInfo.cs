/*
 * Drive fields GetDiskInfo reads from fixed offsets of one raw IPMI reply, serialized in disk
 * lists.
 */
namespace torderio.Models
{
    public class DiskInfo
    {
        public int Status { set; get; }
        public string Model { set; get; }
        public string SerialNumber { set; get; }
        public ulong Volume { set; get; }
        public string RevisionNumber { set; get; }
        public int Temperature { set; get; }
        public int Slot { set; get; }
    }
}
