/*
 * Holds a model's optional maximum power draw in watts.
 */
namespace Vallalin.Common.Profile
{
    public class PowerInfo
    {
        public long? MaxPowerInWatts;
    }
}
