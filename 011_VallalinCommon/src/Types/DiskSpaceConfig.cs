/*
 * Reads the DiskSpaceAnalyticPercent app setting once, when the class is first used, and falls
 * back to 10 if it is absent. A non-integer value makes int.Parse throw during type
 * initialization.
 */
using System.Configuration;

namespace Vallalin.Common.Types;

public class DiskSpaceConfig
{
    public static readonly int DiskSpaceAnalyticPercent =
        ConfigurationManager.AppSettings["DiskSpaceAnalyticPercent"] != null
            ? int.Parse(ConfigurationManager.AppSettings["DiskSpaceAnalyticPercent"])
            : 10;
}
