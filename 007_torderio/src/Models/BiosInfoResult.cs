/*
 * Wraps the version string ProcessBiosOutput builds, for JSON output.
 */
namespace torderio.Models
{
    public class BiosInfoResult
    {
        public string BiosVersion { set; get; }
    }
}
