/*
 * Group type code and attribute names, plus the units attribute value "42" kept as a string.
 */
namespace Vallalin.Common.Types
{
    public static class GroupConstants
    {
        public static readonly string Rack = "rack";

        public static readonly string GroupAttributeUnits = "units";
        public static readonly string GroupAttributeInputPowerInWatts = "input_power_in_watts";

        public static readonly string GroupAttributeUnitsValue = "42";
    }
}
