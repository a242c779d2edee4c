/*
 * Controller fields GetRaidControllerInfo copies from fixed offsets of its raw IPMI reply,
 * serialized in the raids list.
 */
namespace torderio.Models
{
    public class RaidInfo
    {
        public string AdapterName { set; get; }
        public string SerialNumber { set; get; }
        public string BiosVersion { set; get; }
        public string PackageVersion { set; get; }
        public uint TMM_Status { set; get; }
        public int ROC_Temperature { set; get; }
    }
}
