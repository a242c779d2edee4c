/*
 * Turns a millisecond count into a days, hours, minutes and seconds string with two-digit fields.
 * Input that does not parse as a long, including null, gives an empty string.
 */
using System;

namespace Vallalin.Inventory.DeviceModels.VarTransformation.Funcs
{
    [Obsolete]
    public class DurationToHumanReadableStringFunc : ITransFunc
    {
        public object Exec(object inValue, string[] args)
        {
            long msec;
            if(!long.TryParse(inValue?.ToString(), out msec))
            {
                return "";
            }
            msec = msec / 1000; // в секунды

            const long SEC_IN_DAY = 86400;
            const long SEC_IN_HOUR = 3600;
            const long SEC_IN_MIN = 60;

            // Example: 90061000 ms is 90061 s, which is 1 day, 1 hour, 1 minute and 1 second, each
            // printed as "01".
            string s = $"{(int)(msec / SEC_IN_DAY):D2}д {(int)((msec % SEC_IN_DAY) / SEC_IN_HOUR):D2}ч {(int)((msec % SEC_IN_HOUR) / SEC_IN_MIN):D2}м {(int)(msec % SEC_IN_MIN):D2}с";

            return s;
        }
    }
}
