/*
 * Formats a millisecond duration as zero-padded days, hours, minutes and seconds.
 */
namespace Vallalin.Inventory.DeviceModels.VarTransformation.Expressions
{
    public class TimeUtils
    {
        public string DurationToHumanReadableString(long iUptime)
        {
            // Integer division drops the sub-second remainder.
            iUptime /= 1000;
            // For 90061000 ms the duration is 90061 s, which gives 01д 01ч 01м 01с.
            string dtime = $"{iUptime / 3600 / 24:D2}д {iUptime / 3600 % 24:D2}ч {iUptime / 60 % 60:D2}м {iUptime % 60:D2}с";

            return dtime;
        }
    }
}
