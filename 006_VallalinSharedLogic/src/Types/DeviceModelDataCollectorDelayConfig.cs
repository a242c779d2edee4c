/*
 * Reads CollectorDelayInSeconds once, at type initialization; an absent setting gives 0, and a
 * non-integer value makes int.Parse throw.
 */
using System.Configuration;

namespace Vallalin.SharedLogic.Types
{
    public static class DeviceModelDataCollectorDelayConfig
    {
        public static readonly int Seconds = ConfigurationManager.AppSettings["CollectorDelayInSeconds"] != null
            ? int.Parse(ConfigurationManager.AppSettings["CollectorDelayInSeconds"])
            : 0;
    }
}
